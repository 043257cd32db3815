using Newtonsoft.Json;
using System;
using System.IO;

namespace LanvoRo.SheetManager.Dialogs.SheetGen
{
    /// <summary>
    /// Sheet Gen's remembered workbook and header rules, kept as JSON in the app's settings folder.
    /// </summary>
    public class SheetGenSettings
    {
        public string LastExcelFilePath { get; set; }
        public int TitleRowIndex { get; set; } = 1;
        public string SheetNumberHeader { get; set; } = "Sheet Number";
        public string SheetNameHeader { get; set; } = "Sheet Name";
        public string TitleBlockHeader { get; set; } = "Title Block";

        private static string FilePath => Path.Combine(AppConfig.Instance.Paths.AppFolderPath, "SheetGenSettings.json");

        /// <summary>
        /// The saved settings, or the defaults when there is no readable file.
        /// </summary>
        public static SheetGenSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<SheetGenSettings>(File.ReadAllText(FilePath)) ?? new SheetGenSettings();
            }
            catch (Exception) { }
            return new SheetGenSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception) { }
        }
    }
}
