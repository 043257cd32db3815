/*
 * Builds the list of parameters offered for sorting. Entry 0 is always the translated <None>
 * option. It is followed by the distinct, non-blank parameter names of the first schedule only,
 * ordered by name.
 */
using Autodesk.Revit.DB;

using LanvoRo.ExportExcel.SortSheetWd;

using System.Collections.Generic;
using System.Linq;

namespace LanvoRo.ExportExcel
{
    public static class InitParametersClass
    {
        private static readonly string _none = LanvoRo.Localization.TranslationManager.Translate("Opt_None", "<None>");
        public static List<SortParameter> InitParameters(List<ViewSchedule> allSheduleViews)
        {
            var availableParams = new List<SortParameter>
            {
                new SortParameter { ParamName = _none}
            };
            ViewSchedule firstSchedule = allSheduleViews.FirstOrDefault();
            // An empty schedule list yields just the <None> option.
            if (firstSchedule == null) return availableParams;
            // The Dictionary ensures unique parameter names, but we also validate in the loop below
            var paramDict = new Dictionary<string, SortParameter>();
            foreach (Parameter p in firstSchedule.Parameters)
            {
                // Ignore parameters with empty or null names
                if (string.IsNullOrWhiteSpace(p.Definition.Name))
                    continue;

                // When several parameters share a name, only the first one encountered is kept.
                if (!paramDict.ContainsKey(p.Definition.Name))
                {
                    paramDict.Add(p.Definition.Name, new SortParameter(p));
                }
            }
            // <None> was added first, so it stays at index 0 regardless of how the other names
            // sort.
            availableParams.AddRange(paramDict.Values.OrderBy(x => x.ParamName).ToList());
            return availableParams;
        }
    }
}
