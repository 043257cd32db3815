/*
 * Revit command that opens the all-access pass window without blocking, owned by the Revit main
 * window, and reports success right away without waiting for the window to close.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Windows.Interop;

namespace LanvoRo.LemonSqueezy
{
    [Transaction(TransactionMode.Manual)]
    public class AllAccessPassCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            IntPtr revitHandle = uiApp.MainWindowHandle;
            var window = new AllAccessPassWindow();
            var helper = new WindowInteropHelper(window);
            // The owner is set before Show so the window stays above the Revit main window.
            helper.Owner = revitHandle;
            window.Show();
            return Result.Succeeded;
        }
    }
}
