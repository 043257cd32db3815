/*
 * Opens the sheet manager. If the view model reports cancellation, its transaction group is
 * disposed and the command returns Cancelled. Otherwise a modal window owned by Revit's main
 * window is shown, and the command returns Succeeded after it closes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;

namespace LanvoRo.SheetManager
{
    [Transaction(TransactionMode.Manual)]
    public class SheetManagerCmd : BaseCommand
    {
        protected override Result ExecuteCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var vm = new SheetManagerVm(commandData.Application);
            if (vm.IsCancelled)
            {
                vm.DisposeTransactionGroup();
                return Result.Cancelled;
            }

            var wd = new SheetManagerWindow(vm);
            new WindowInteropHelper(wd).Owner = commandData.Application.MainWindowHandle;
            wd.ShowDialog();
            return Result.Succeeded;
        }
    }
}
