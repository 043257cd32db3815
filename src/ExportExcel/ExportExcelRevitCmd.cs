using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.LanvoRoConnect;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Localization;

namespace LanvoRo.ExportExcel;

/// <summary>
/// Ribbon "Export Excel": opens the export window, owned by Revit's main window.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ExportExcelRevitCmd : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        Document doc = uiApp.ActiveUIDocument.Document;

        // Checked before any window is built; family documents end as Cancelled.
        if (doc.IsFamilyDocument)
        {
            MyMsgBox.Show(TranslationManager.Translate("Msg_FamilyDocError", "The plugin cannot run on family documents (.rfa)"),
                "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            return Result.Cancelled;
        }

        try
        {
            ExportExcelRevitWindow window = new ExportExcelRevitWindow(new ExportExcelRevitViewModel(uiApp));
            // The interop owner keeps the dialog tied to Revit's main window.
            new WindowInteropHelper(window) { Owner = uiApp.MainWindowHandle };
            window.ShowDialog();

            // Recorded only after the dialog closes, and not at all if building the window threw.
            _ = new PluginActivityService(uiApp, "Export-Excel");
        }
        catch (Exception ex)
        {
            new ShowError(ex).Show();
        }
        // Errors are shown by ShowError and still end as Succeeded.
        return Result.Succeeded;
    }
}
