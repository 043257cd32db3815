using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace LanvoRo.ParameterFormula.Helpers;

public static class ParameterGroupHelper
{
    /// <summary>
    /// Labels of Revit's built-in parameter groups, sorted: the choices of the Group dropdown.
    /// </summary>
    public static List<string> GetAllGroupNames()
    {
        return ParameterUtils.GetAllBuiltInGroups().Select(LabelUtils.GetLabelForGroup)
            .Where(label => !string.IsNullOrEmpty(label)).Distinct().OrderBy(label => label).ToList();
    }
}
