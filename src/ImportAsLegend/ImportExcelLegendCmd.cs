/*
 * Opens the ImportAsText window, built on an ImportAsTextVm for the current application, as a
 * modal dialog owned by the Revit main window. It runs inside a transaction group, so the
 * transactions the window commits merge into one undo step named "Import Excel As Legend". Family
 * documents are refused first.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using LanvoRo.Localization;
using System.Windows;
using System.Windows.Interop;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.LanvoRoConnect;

namespace LanvoRo.ImportAsLegend;

[Transaction(TransactionMode.Manual)]
public class ImportExcelLegendCmd : IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        UIDocument uiDoc = uiApp.ActiveUIDocument;
        Document doc = uiDoc.Document;

        if (doc.IsFamilyDocument)
        {
            MyMsgBox.Show(TranslationManager.Translate("Msg_FamilyDocError", "The plugin cannot run on family documents (.rfa)"),
                "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            return Autodesk.Revit.UI.Result.Cancelled;
        }

        // The using block disposes the group even if the dialog throws.
        using (TransactionGroup transGroup = new TransactionGroup(doc))
        {
            //Get Owner window
            nint mainWindowHandle = uiApp.MainWindowHandle;

            //Start TransactionGroup
            transGroup.Start("Import Excel As Legend");

            ImportAsText.ImportAsText importAsLegend = new ImportAsText.ImportAsText(new ImportAsText.ImportAsTextVm(uiApp));
            // Setting Owner to Revit's main window handle ties the WPF dialog to Revit so it stays
            // above it.
            WindowInteropHelper helper = new WindowInteropHelper(importAsLegend) { Owner = mainWindowHandle };
            // ShowDialog blocks until the window closes, so Assimilate below runs only after all
            // of its work is committed.
            importAsLegend.ShowDialog();

            //Close TransactionGroup
            transGroup.Assimilate();
        }

        //Track
        _ = new PluginActivityService(uiApp, "ImportAsLegend");

        // Succeeded is returned whatever the dialog did, once usage has been recorded.
        return Result.Succeeded;
    }
}
