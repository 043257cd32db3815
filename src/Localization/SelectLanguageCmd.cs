/*
 * Revit command that shows the language selector as a modal dialog owned by the Revit main window.
 * It returns Cancelled both after the dialog closes and when the dialog throws.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.Localization;


namespace LanvoRo.Localization
{
    [Transaction(TransactionMode.Manual)]
    public class SelectLanguageCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                LanguageSelectorWd dialog = new LanguageSelectorWd();
                IntPtr revitHandle = uiapp.MainWindowHandle;
                var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
                // The owner is set before ShowDialog so the modal dialog stays above the Revit
                // main window.
                helper.Owner = revitHandle;
                dialog.ShowDialog();

                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                return Result.Cancelled;
            }
        }
    }
}
