/*
 * Holds a static map from a language to its key-to-text table and looks one table up by language.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LanriVex
{
    public class BrivovelTranslator
    {
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Returns null both for a null or empty language and for one with no entry.
        /// </summary>
        public static Dictionary<string, string> getLanguage(string language)
        {
            if (string.IsNullOrEmpty(language)) return null;
            if (translations.TryGetValue(language, out var langTranslations))
            {
                return langTranslations;
            }
            return null;
        }
    }
}
