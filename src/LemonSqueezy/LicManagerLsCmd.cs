using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;

namespace LanvoRo.LemonSqueezy
{
    /// <summary>
    /// "LanvoRo Pass" ribbon button: opens the licence manager owned by Revit's main window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LicManagerLsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var window = new LicenseManagerLs();
            new WindowInteropHelper(window) { Owner = commandData.Application.MainWindowHandle };
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
