using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.DynamicData;
using LanvoRo.Localization;
using MessageBox = System.Windows.MessageBox;

namespace LanvoRo.AddSharedParams
{
    /// <summary>
    /// In manual mode Revit opens no transaction, so the window must start its own before changing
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
            // Without a document, or in a project document, the command returns Cancelled and the
            // window never opens.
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
                var mainWindow = new AddSharedParamsWd(commandData.Application);

                var helper = new WindowInteropHelper(mainWindow);
                // Owning the dialog by Revit's main window keeps it in front of Revit.
                helper.Owner = commandData.Application.MainWindowHandle;

                mainWindow.ShowDialog();
            }
            catch (Exception e)
            {
                SendError.ExceptionCollector.ShowError(e, "Add Shared Parameters");
            }

            // Errors are reported through the collector, and the command still ends as Succeeded.
            return Result.Succeeded;
        }
    }
}
