/*
 * Holds one sort key taken from a Revit parameter: its display name and, when it is built-in, the
 * enum value that saved settings are matched against.
 */
using Autodesk.Revit.DB;

namespace LanvoRo.ExportExcel.Dialogs.SortSheets;

public class SortParameter
{
    public string ParamName { get; set; }
    public bool IsBuiltIn { get; set; }
    public BuiltInParameter Bip { get; set; }

    public SortParameter()
    {}

    public SortParameter(Parameter parameter)
    {
        this.ParamName = parameter.Definition.Name;

        if (parameter.Definition is InternalDefinition internalDefinition
            && internalDefinition.BuiltInParameter != BuiltInParameter.INVALID)
        {
            this.IsBuiltIn = true;
            this.Bip = internalDefinition.BuiltInParameter;
        }
        else
        {
            // Not an internal definition with a valid built-in, so the parameter id decides: a
            // negative id is cast to the enum, and any other id counts as non-built-in.
            var id = parameter.Id.Value;

            if (id < 0)
            {
                this.IsBuiltIn = true;
                this.Bip = (BuiltInParameter)id;
            }
            else
            {
                this.IsBuiltIn = false;
                this.Bip = BuiltInParameter.INVALID;
            }
        }
    }
}
