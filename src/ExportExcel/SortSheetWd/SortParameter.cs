using Autodesk.Revit.DB;

namespace LanvoRo.ExportExcel.SortSheetWd
{
    /// <summary>
    /// One sortable parameter; built-in ones are identified by their enum value, others by their
    /// name.
    /// </summary>
    public class SortParameter
    {
        public string ParamName { get; set; }
        public bool IsBuiltIn { get; set; }
        public BuiltInParameter Bip { get; set; }
        public SortParameter() { }
        public SortParameter(Parameter parameter)
        {
            ParamName = parameter.Definition.Name;
            // Safe check for BuiltInParameter to avoid Revit exceptions on parameters without BuiltIn IDs
            if (parameter.Definition is InternalDefinition internalDefinition && internalDefinition.BuiltInParameter != BuiltInParameter.INVALID)
            {
                IsBuiltIn = true;
                Bip = internalDefinition.BuiltInParameter;
            }
            // Check for native negative IDs used by Revit for some system parameters
            else if (parameter.Id.Value < 0)
            {
                IsBuiltIn = true;
                Bip = (BuiltInParameter)parameter.Id.Value;
            }
            else
            {
                // Shared and project parameters keep INVALID and are matched by name when settings
                // are reloaded.
                IsBuiltIn = false;
                Bip = BuiltInParameter.INVALID;
            }
        }
    }
}
