/*
 * Derives every add-in folder from one root given at construction, and builds each settings or
 * data file path by joining a fixed file name onto one of those folders.
 */
using System.IO;

namespace LanvoRo.ThisApp
{
    /// <summary>
    /// The add-in's folders under the user's application data, and the files kept in them.
    /// </summary>
    public class AppPaths
    {
        public string LanvoRoPath { get; }
        public string AppFolderPath { get; }
        public string AboutPath { get; }
        public string LanguagePath { get; }
        public string LicenseFolderPath { get; }
        public string DonateFolderPath { get; }
        public string LogPath { get; }

        /// <summary>
        /// These are recomputed on each read from the folder properties, which never change after
        /// construction, so the results are stable.
        /// </summary>
        public string LanguageFilePath => Path.Combine(LanguagePath, "Language.json");
        public string AccessLicenseLsFilePath => Path.Combine(LicenseFolderPath, "LanvoRoPass.json");
        public string RateUsFilePath => Path.Combine(AboutPath, "RateUs.json");
        public string DynamicDataSettingsPath => Path.Combine(AppFolderPath, "DynamicDataSettings.json");
        public string ExportExcelPath => Path.Combine(AppFolderPath, "ExportExcel.json");
        public string ImportExcelPath => Path.Combine(AppFolderPath, "ImportExcel.json");
        public string CheckedSchedulesPath => Path.Combine(AppFolderPath, "CheckedSchedules.json");
        public string SortSettingsPath => Path.Combine(AppFolderPath, "SortSettings.json");

        public AppPaths(string rootFolder)
        {
            // Only string joining happens here and no folder is created, so a writer must create
            // the directory before writing. Example: root R gives R\Settings for AppFolderPath.
            LanvoRoPath = rootFolder;
            AppFolderPath = Path.Combine(rootFolder, "Settings");
            AboutPath = Path.Combine(rootFolder, "About");
            LanguagePath = Path.Combine(rootFolder, "Language");
            LicenseFolderPath = Path.Combine(rootFolder, "License");
            DonateFolderPath = Path.Combine(rootFolder, "Donate");
            LogPath = Path.Combine(rootFolder, "Log");
        }
    }
}
