/*
 * Reads every *.json file in the LanriVex-translation folder under the BepInEx config path and
 * registers each file as a language table in BrivovelTranslator.translations, keyed by its file
 * name. loadJson is the entry point. LoadTranslations gets its files from jsonFilePaths, which
 * first creates the folder if it is missing, and parses each file with LitJson into a flat string
 * map. defaultPath is set only after loading and is not read by the loading path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using UnityEngine;
using BepInEx;

namespace LanriVex;

public class JsonLoader
{
    /// <summary>
    /// Stays empty until setDefaultPath or createDefaultPath runs, and both set it to the same
    /// folder.
    /// </summary>
    public string defaultPath = string.Empty;

    public void loadJson()
    {
        LoadTranslations();
        setDefaultPath();
    }

    public void setDefaultPath()
    {
        defaultPath = Path.Combine(Paths.ConfigPath, "LanriVex-translation/");
    }

    public void createDefaultPath()
    {
        string folder = Path.Combine(Paths.ConfigPath, "LanriVex-translation/");
        if (!Directory.Exists(folder))
        {
            CreateFolder(folder);
        }
        else
        {
            Debug.Log("LanriVex: Folder already exists: " + folder);
        }
        defaultPath = folder;
    }

    /// <summary>
    /// folderName only labels the log line. extension is passed to Directory.GetFiles as a search
    /// pattern, so callers give a wildcard such as "*.json".
    /// </summary>
    private string[] jsonFilePaths(string folderName, string extension)
    {
        string folder = Path.Combine(Paths.ConfigPath, "LanriVex-translation/");
        if (!Directory.Exists(folder))
        {
            CreateFolder(folder);
        }
        else
        {
            Debug.Log("LanriVex: Folder already exists: " + folder);
        }

        string[] files = Directory.GetFiles(folder, extension);
        Debug.Log("LanriVex:" + folderName + " Json Files Found: " + files.Length);
        return files;
    }

    /// <summary>
    /// Failures are logged, not thrown, so the caller carries on after a failed create.
    /// </summary>
    private static void CreateFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Debug.Log("LanriVex: Folder created successfully.");
        }
        catch (Exception ex)
        {
            Debug.Log("LanriVex: Error creating folder: " + ex.Message);
        }
    }

    private void LoadTranslations()
    {
        int loaded = 0;
        foreach (string file in jsonFilePaths("Translation", "*.json"))
        {
            // The file name becomes the language key, e.g. German.json is stored under "German".
            string language = Path.GetFileNameWithoutExtension(file);
            string json = File.ReadAllText(file);
            // Malformed JSON skips this file only; the remaining files still load.
            JsonData jsonData;
            try
            {
                jsonData = JsonMapper.ToObject(json);
            }
            catch (JsonException)
            {
                Debug.LogError("LanriVex: Loading FAILED file: " + file);
                continue;
            }
            Dictionary<string, string> dictionary = new();
            // Only top-level keys are read, and each value is stored as its ToString text.
            foreach (string key in jsonData.Keys)
            {
                dictionary[key] = jsonData[key].ToString();
            }
            if (dictionary != null)
            {
                BrivovelTranslator.translations.Add(language, dictionary);
                Debug.Log("LanriVex: Json Files Language: " + language);
                loaded++;
            }
            else
            {
                Debug.LogError("LanriVex: Loading FAILED file: " + file);
            }
        }
        Debug.Log("LanriVex: Translation JsonFiles Loaded: " + loaded);
    }
}
