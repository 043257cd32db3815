using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.ExtensibleStorage;
using LanvoRo.SendError;
using System;
using System.Windows.Interop;

namespace LanvoRo.ParameterFormula
{
    [Transaction(TransactionMode.Manual)]
    public class ImportParametersCmd : BaseCommand
    {
        protected override Autodesk.Revit.UI.Result ExecuteCommand(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                var _wd = new ImportParameterFormulaWd(commandData.Application);
                // Setting the owner handle attaches the dialog to Revit's main window so it stays
                // in front of it and is modal to it; this must happen before ShowDialog.
                WindowInteropHelper _helper = new WindowInteropHelper(_wd)
                {
                    Owner = commandData.Application.MainWindowHandle
                };
                _wd.ShowDialog();
            }
            catch (Exception ex)
            { ex.ShowError("Import Parameters"); }

            // Succeeded is returned even after a caught error, which is reported through
            // ShowError.
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
