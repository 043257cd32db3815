/*
 * Pairs an element id and display name with a check state that raises change notices when toggled.
 */
using Autodesk.Revit.DB;
using LanvoRo.Others;

namespace LanvoRo.SheetManager.ViewModels
{
    /// <summary>
    /// Checkable item of the schedule and legend pickers.
    /// </summary>
    public class SimpleItemVm : ViewModelBase
    {
        public ElementId ItemId { get; }
        public string Name { get; }

        private bool _isChecked;
        public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }

        public SimpleItemVm(ElementId id, string name, bool isChecked)
        {
            ItemId = id;
            Name = name;
            // The initial state goes to the field, so construction raises no change notice.
            _isChecked = isChecked;
        }
    }
}
