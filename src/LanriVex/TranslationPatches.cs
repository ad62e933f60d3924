/*
 * Feeds the mod's loaded JSON translations into the game's Localization so its $ keys resolve.
 * Three hooks share GetTranslations and AddTranslations. A postfix after the start menu's SetupGui
 * adds words to the current Localization.instance. Prefixes on SetupLanguage and LoadCSV add them
 * to the instance being set up for the requested language.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanriVex;

[HarmonyPatch]
internal static class TranslationPatches
{
    [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
    private class FejdStartup_SetupGUI
    {
        private static void Postfix()
        {
            string selectedLanguage = Localization.instance.GetSelectedLanguage();
            Dictionary<string, string> translations = GetTranslations(selectedLanguage);
            AddTranslations(translations);
        }
    }

    /// <summary>
    /// Priority 800 is Harmony's Priority.First, so these prefixes run ahead of lower-priority
    /// prefixes on the same method.
    /// </summary>
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    [HarmonyPriority(800)]
    private class Translation_SetupLanguage
    {
        private static void Prefix(Localization __instance, string language)
        {
            Dictionary<string, string> translations = GetTranslations(language);
            AddTranslations(translations, __instance);
        }
    }

    [HarmonyPatch(typeof(Localization), "LoadCSV")]
    [HarmonyPriority(800)]
    private class Translation_LoadCSV
    {
        private static void Prefix(Localization __instance, string language)
        {
            Dictionary<string, string> translations = GetTranslations(language);
            AddTranslations(translations, __instance);
        }
    }

    private static Dictionary<string, string> GetTranslations(string language)
    {
        // English is the fallback, and another language replaces it whole rather than merging per
        // key, e.g. "German" with no German.json yields the English table.
        Dictionary<string, string> dictionary = BrivovelTranslator.getLanguage("English");
        // Case is ignored only in this check, and getLanguage receives the name as given.
        if (!string.Equals(language, "English", StringComparison.OrdinalIgnoreCase))
        {
            Dictionary<string, string> languageTranslations = BrivovelTranslator.getLanguage(language);
            if (languageTranslations != null)
            {
                dictionary = languageTranslations;
            }
            else
            {
                Debug.Log("LanriVex: Did not find translation file for '" + language + "', loading English");
            }
        }
        return dictionary;
    }

    private static void AddTranslations(Dictionary<string, string> translations, Localization? localizationInstance = null)
    {
        // A null table, e.g. when not even English.json was loaded, only logs a warning.
        if (translations == null)
        {
            Debug.LogWarning("LanriVex: No translation file found!");
        }
        else if (localizationInstance != null)
        {
            foreach (KeyValuePair<string, string> item in translations)
            {
                localizationInstance.AddWord(item.Key, item.Value);
            }
        }
        else
        {
            foreach (KeyValuePair<string, string> item in translations)
            {
                Localization.instance.AddWord(item.Key, item.Value);
            }
        }
    }
}
