/*
 * Builds the list of parameters offered for sorting. The names come from the first element of a
 * sequence, and a localized "<None>" entry is placed first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI; 
using LanvoRo.ExportExcel.Dialogs.SortSheets;

namespace LanvoRo.ExportExcel.Helpers
{
    public static class InitParametersClass
    {
        /// <summary>
        /// Translated once, when the class is first used, so a later change of language is not
        /// reflected in this entry.
        /// </summary>
        private static readonly string _none = Localization.TranslationManager.Translate("Opt_None", "<None>");

        public static List<SortParameter> InitParameters(IEnumerable<Element> elements)
        {
            var result = new List<SortParameter>
            {
                new SortParameter
                {
                    ParamName = _none
                }
            };

            // Null or empty input returns only the <None> entry. Only the first element's
            // parameters are read, so a parameter found only on later elements is not listed.
            var firstElement = elements?.FirstOrDefault();
            if (firstElement == null)
                return result;

            Dictionary<string, SortParameter> keys = new();

            foreach (Parameter param in firstElement.Parameters)
            {
                // Blank names are skipped, and when names repeat, the first parameter seen is
                // kept.
                if (!string.IsNullOrWhiteSpace(param.Definition.Name) && !keys.ContainsKey(param.Definition.Name))
                    keys.Add(param.Definition.Name, new SortParameter(param));
            }

            // The <None> entry stays at index 0, and the other entries follow it sorted by
            // ParamName.
            result.AddRange(keys.Values.OrderBy(x => x.ParamName).ToList());
            return result;
        }

        public static List<SortParameter> InitParameters(List<ViewSchedule> allScheduleViews)
        { 
            // A null list stays null through ?. and so yields just the <None> entry.
            return InitParameters(allScheduleViews?.Cast<Element>());
        }

        public static List<SortParameter> InitParameters(List<ViewSheet> allSheets)
        {
            return InitParameters(allSheets?.Cast<Element>());
        }
    }
}
