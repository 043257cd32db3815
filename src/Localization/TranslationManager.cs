/*
 * Holds one language's texts in a static key-to-text table. LoadLanguage fills the table from the
 * matching column of the pipe-separated Languages.csv beside the assembly. Translate returns the
 * stored text, the caller's fallback, or the key in brackets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LanvoRo.LanvoRoMessageBox;

namespace LanvoRo.Localization
{
    public static class TranslationManager
    {
        private static readonly Dictionary<string, string> _currentDictionary = new Dictionary<string, string>();

        public static string Translate(string key, string defaultValue = "")
        {
            if (string.IsNullOrEmpty(key)) return defaultValue;

            if (_currentDictionary.TryGetValue(key, out string translatedValue))
            {
                return translatedValue;
            }

            // Example: Translate("Btn_X") with no entry and no fallback gives "[Btn_X]"; a stored
            // empty value is still returned as is.
            return string.IsNullOrEmpty(defaultValue) ? $"[{key}]" : defaultValue;
        }

        public static void LoadLanguage(string languageCode)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string languageFilePath = Path.Combine(assemblyFolder, "Languages.csv");

            if (!File.Exists(languageFilePath))
            {
                MyMsgBox.Show($"Language file not found at:\n{languageFilePath}", "LanvoRo Notification!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                return;
            }

            // Clearing happens only once the file is found, so a missing file keeps the previous
            // language, while an unknown code leaves the table empty.
            _currentDictionary.Clear();

            string[] csvLines = File.ReadAllLines(languageFilePath);
            if (csvLines.Length == 0) return;

            string[] headers = csvLines[0].Split('|');
            int targetColumnIndex = -1;

            // Column 0 holds keys, so the search starts at 1; e.g. header "Key|en|vi" with code
            // "VI" gives index 2.
            for (int i = 1; i < headers.Length; i++)
            {
                if (headers[i].Trim().Equals(languageCode, StringComparison.OrdinalIgnoreCase))
                {
                    targetColumnIndex = i;
                    break;
                }
            }

            if (targetColumnIndex == -1) return;

            for (int i = 1; i < csvLines.Length; i++)
            {
                // Trailing spaces belong to some texts ("Ad-Free Experience: "), so only leading ones go.
                string line = csvLines[i].TrimStart();

                if (string.IsNullOrEmpty(line) || line.StartsWith("//") || line.StartsWith("#"))
                    continue;

                string[] columns = line.Split('|');

                // Rows too short for the column are skipped, later duplicate keys overwrite
                // earlier ones, and a literal backslash-n becomes a line break.
                if (columns.Length > targetColumnIndex)
                {
                    string key = columns[0].Trim();
                    string value = columns[targetColumnIndex].TrimStart().Replace("\\n", "\n");

                    if (!string.IsNullOrEmpty(key))
                    {
                        _currentDictionary[key] = value;
                    }
                }
            }
        }
    }
}
