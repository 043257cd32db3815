using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;

namespace LanvoRo.About
{
    /// <summary>
    /// "About" ribbon button: shows the add-in's name, version and web address.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AboutWindowCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var window = new AboutWindow();
            new WindowInteropHelper(window) { Owner = commandData.Application.MainWindowHandle };
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
