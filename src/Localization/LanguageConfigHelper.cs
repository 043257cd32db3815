/*
 * Saves and loads the chosen UI language as a small JSON file at the configured language path.
 */
using LanvoRo.SendError;
using LanvoRo.ThisApp;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;

namespace LanvoRo.Localization;

public static class LanguageConfigHelper
{
    /// <summary>
    /// Creates the folder if needed and overwrites the file. On failure it shows the error and
    /// returns false, so callers can skip anything that assumes the save worked.
    /// </summary>
    public static bool SaveLanguage(string language)
    {
        try
        {
            var filePath = AppConfig.Instance.Paths.LanguageFilePath;

            var dir = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var settings = new LanguageSettings { SelectedLanguage = language };
            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(filePath, json);
            return true;
        }
        catch (Exception ex)
        {
            ex.ShowError("Language");
            return false;
        }
    }

    /// <summary>
    /// Returns empty when the file is missing or unreadable, so callers treat that as no choice.
    /// Parsed JSON without a usable language yields "en-US", either from the LanguageSettings
    /// default or from the fallback below.
    /// </summary>
    public static string LoadLanguage()
    {
        try
        {
            var filePath = AppConfig.Instance.Paths.LanguageFilePath;

            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            string json = File.ReadAllText(filePath);
            var settings = JsonConvert.DeserializeObject<LanguageSettings>(json);

            return settings?.SelectedLanguage ?? "en-US";
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Lỗi Load JSON: " + ex.Message);
            return string.Empty;
        }
    }

}
