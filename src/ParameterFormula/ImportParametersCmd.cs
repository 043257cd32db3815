/*
 * Revit command that runs the parameter-formula import on the document and reports any exception
 * in a dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.ExtensibleStorage;
using LanvoRo.SendError;
using System;
using System.Windows.Interop;

namespace LanvoRo.ParameterFormula
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportParametersCmd : BaseCommand
    {
        protected override Autodesk.Revit.UI.Result ExecuteCommand(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                // The import runs inside the constructor, and the instance is not kept.
                var _import = new ImportParameterFormula(doc);
            }
            catch (Exception ex)
            { ex.ShowError("Import Parameters"); }

            // Reached even after a caught exception, so Revit always sees success.
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
