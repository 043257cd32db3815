using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace LanvoRo.ThisApp;

/// <summary>
/// File and folder pickers; the chosen paths are kept in the statics for the caller to read.
/// </summary>
public class BrowseSavePath
{
    public static string SavePath { get; set; }
    public static string FolderPath { get; set; }

    /// <summary>
    /// Save As dialog seeded with fileName (.xlsx, or .rfa for a family file); false on cancel.
    /// </summary>
    public bool BrowseSaveFile(bool familyFile, string fileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = Localization.TranslationManager.Translate("Dlg_SaveAs", "Save As"),
            FileName = fileName ?? string.Empty,
            DefaultExt = familyFile ? "rfa" : "xlsx",
            Filter = familyFile ? "Family files (*.rfa)|*.rfa" : "Excel files (*.xlsx)|*.xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            RestoreDirectory = true
        };
        if (dialog.ShowDialog() != true) return false;
        SavePath = dialog.FileName;
        return true;
    }

    /// <summary>
    /// Folder dialog; false on cancel.
    /// </summary>
    public bool BrowseFolder()
    {
        var dialog = new VistaFolderBrowserDialog { SelectedPath = FolderPath };
        if (dialog.ShowDialog() != true) return false;
        FolderPath = dialog.SelectedPath;
        return true;
    }

    /// <summary>
    /// Open dialog for an Excel file; the path, or null on cancel.
    /// </summary>
    public static string BrowseExcelPath()
    {
        var dialog = new OpenFileDialog
        {
            Title = Localization.TranslationManager.Translate("Dlg_OpenExcel", "Open Excel File"),
            Filter = "Excel files (*.xlsx)|*.xlsx",
            CheckFileExists = true,
            RestoreDirectory = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
