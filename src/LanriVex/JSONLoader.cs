using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using UnityEngine;
using BepInEx;

namespace LanriVex;

public class JsonLoader
{
    public string defaultPath = string.Empty;

    public void loadJson()
    {
        LoadTranslations();
        // The path is set after translations load; LoadTranslations finds its folder on its own.
        justDefaultPath();
    }

    public void justDefaultPath()
    {
        string configPath = Paths.ConfigPath;
        string text = Path.Combine(configPath, "LanriVex-translation/");
        defaultPath = text;
    }

    public void createDefaultPath()
    {
        string configPath = Paths.ConfigPath;
        string text = Path.Combine(configPath, "LanriVex-translation/");
        if (!Directory.Exists(text))
        {
            CreateFolder(text);
        }
        else
        {
            Debug.Log("LanriVex: Folder already exists: " + text);
        }
        defaultPath = text;
    }

    /// <summary>
    /// Creates the translation folder if missing, then lists files matching the extension pattern.
    /// Only the top level is searched.
    /// </summary>
    private string[] jsonFilePath(string folderName, string extension)
    {
        string configPath = Paths.ConfigPath;
        string text = Path.Combine(configPath, "LanriVex-translation/");
        if (!Directory.Exists(text))
        {
            CreateFolder(text);
        }
        else
        {
            Debug.Log("LanriVex: Folder already exists: " + text);
        }

        string[] files = Directory.GetFiles(text, extension);
        Debug.Log("LanriVex:" + folderName + " Json Files Found: " + files.Length);
        return files;
    }

    /// <summary>
    /// A failure is logged, not thrown; Directory.GetFiles on the missing folder will throw
    /// afterwards.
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
        int num = 0;
        string[] array = jsonFilePath("Translation", "*.json");
        foreach (string text in array)
        {
            // The file name without extension is the language key, e.g. "German.json" is stored
            // under "German".
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(text);
            string text2 = File.ReadAllText(text);
            // Malformed JSON skips this file only; the remaining files still load.
            JsonData jsonData;
            try
            {
                jsonData = JsonMapper.ToObject(text2);
            }
            catch (JsonException)
            {
                Debug.LogError("LanriVex: Loading FAILED file: " + text);
                continue;
            }
            Dictionary<string, string> dictionary = new();
            foreach (string key in jsonData.Keys)
            {
                // Nested values are stored by their ToString form; a repeated key keeps its last
                // value.
                dictionary[key] = jsonData[key].ToString();
            }
            if (dictionary != null)
            {
                // Add throws if the language key already exists, so calling this twice fails on
                // the first file.
                BrivovelTranslator.translations.Add(fileNameWithoutExtension, dictionary);
                Debug.Log("LanriVex: Json Files Language: " + fileNameWithoutExtension);
                num++;
            }
            else
            {
                Debug.LogError("LanriVex: Loading FAILED file: " + text);
            }
        }
        Debug.Log("LanriVex: Translation JsonFiles Loaded: " + num);
    }
}
