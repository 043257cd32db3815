/*
 * Runs only in a family document. It shows SharedParamsWd owned by the Revit main window and, if
 * the dialog returns true, adds each selected shared parameter definition to the family in one
 * transaction. Revit's shared-parameter file path points at the file picked in the dialog only
 * while it is read, and a finally block sets it back. Any exception goes to
 * SendError.ExceptionCollector.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.DynamicData;
using LanvoRo.Localization;
using LanvoRo.ParameterFormula.Dialogs;
using MessageBox = System.Windows.MessageBox;

namespace LanvoRo.AddSharedParams
{
    /// <summary>
    /// In manual mode Revit opens no transaction, so the command starts its own before changing
    /// the family.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AddSharedParametersCmd : BaseCommand
    {
        protected override Result ExecuteCommand(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // A null document or a project document ends here with Cancelled, before any window
            // opens.
            if (this.doc == null || !this.doc.IsFamilyDocument)
            {
                MyMsgBox.Show(
                    TranslationManager.Translate("Msg_OnlyFamilyDoc", "This command only works in Family documents (.rfa)!"),
                    "LanvoRo Notification!",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);

                return Result.Cancelled;
            }

            try
            {
                // KHỞI TẠO VÀ SỬ DỤNG
                var mainWindow = new SharedParamsWd(commandData.Application);

                var helper = new WindowInteropHelper(mainWindow);
                // Setting the Win32 owner to Revit's main window handle ties the WPF dialog to
                // Revit's window.
                helper.Owner = commandData.Application.MainWindowHandle;

                // If ShowDialog returns false or null, the command ends before the file setting is
                // touched.
                if (mainWindow.ShowDialog() != true) return Result.Cancelled;

                // The chosen file is read through Revit's shared parameter setting, restored after.
                var app = commandData.Application.Application;
                var previousFile = app.SharedParametersFilename;
                app.SharedParametersFilename = mainWindow.SelectedFilePath;
                try
                {
                    var definitionFile = app.OpenSharedParameterFile();
                    using var tx = new Transaction(doc, TranslationManager.Translate("Tx_AddSharedParams", "Add Shared Parameters"));
                    tx.Start();
                    // An item whose group or definition name is not in the file, or a null
                    // definition file, is skipped silently. Each match is added under the Data
                    // group, as an instance or type parameter according to item.IsInstance.
                    foreach (var item in mainWindow.SelectedItems)
                    {
                        // Parameters the family already has are left as they are.
                        if (definitionFile?.Groups.get_Item(item.GroupName)?.Definitions.get_Item(item.Name) is ExternalDefinition definition
                            && doc.FamilyManager.get_Parameter(item.Name) == null)
                            doc.FamilyManager.AddParameter(definition, GroupTypeId.Data, item.IsInstance);
                    }
                    tx.Commit();
                }
                finally
                {
                    // This runs even if the transaction throws, so the setting is restored before
                    // the catch below handles the error.
                    app.SharedParametersFilename = previousFile;
                }
            }
            catch (Exception e)
            {
                SendError.ExceptionCollector.ShowError(e, "Add Shared Parameters");
            }

            // Reached both after a commit and after a caught exception, so the caller sees
            // Succeeded in either case.
            return Result.Succeeded;
        }
    }
}
