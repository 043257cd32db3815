/*
 * Revit command that builds an ImportParameterFormula for the active document, shows any exception
 * it throws through ShowError and records the run under "ImportParameter".
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using LanvoRo.LanvoRoConnect;
using Autodesk.Revit.Attributes;

namespace LanvoRo.ParameterFormula
{
    [Transaction(TransactionMode.Manual)]
    public class ImportParameterFormulaCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            var uidoc = uiApp.ActiveUIDocument;
            var doc = uidoc.Document;

            try
            {
                var data = new ImportParameterFormula(doc);
            }
            catch (Exception e)
            {
                var errShow = new ShowError(e);
                errShow.Show();
            }

            var plugin = new PluginActivityService(uiApp, "ImportParameter");
            // Result.Succeeded is returned even when the import threw and the error was shown.
            return Result.Succeeded;
        }
    }
}
