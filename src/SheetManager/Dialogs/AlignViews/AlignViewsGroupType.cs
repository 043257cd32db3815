/*
 * Names three group kinds, Normal, Legend and Schedule, as a plain enum.
 */
using Autodesk.Revit.DB;

namespace LanvoRo.SheetManager.Dialogs.AlignViews
{
    public enum AlignViewsGroupType { Normal, Legend, Schedule };
}
