using Autodesk.Revit.DB;
using LanvoRo.Others;
using System.Collections.ObjectModel;
using System.Linq;

namespace LanvoRo.SheetManager.ViewModels
{
    /// <summary>
    /// Node of the view picker's two-level tree: a view-type group, or a view inside one. Checking a
    /// group checks its enabled views; a group shows null while only some of its views are checked.
    /// </summary>
    public class ViewItemVm : ViewModelBase
    {
        public string Name { get; }
        public ViewType ViewType { get; }
        public ElementId ViewId { get; }
        public ViewItemVm Parent { get; }
        public ObservableCollection<ViewItemVm> Children { get; } = new ObservableCollection<ViewItemVm>();
        public int Count => Children.Count;

        private bool? _isChecked = false;
        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if (!SetProperty(ref _isChecked, value)) return;
                if (value.HasValue)
                {
                    foreach (var child in Children.Where(c => c.IsEnabled)) child.IsChecked = value;
                }
                Parent?.UpdateFromChildren();
            }
        }

        private bool _isEnabled = true;
        public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }

        public ViewItemVm(string groupName, ViewType viewType)
        {
            Name = groupName;
            ViewType = viewType;
        }

        public ViewItemVm(View view, ViewItemVm parent)
        {
            Name = view.Name;
            ViewType = view.ViewType;
            ViewId = view.Id;
            Parent = parent;
            parent.Children.Add(this);
        }

        private void UpdateFromChildren()
        {
            bool? state = Children.All(c => c.IsChecked == true) ? true
                : Children.All(c => c.IsChecked == false) ? false : (bool?)null;
            // Set on the field, so the group's state is not pushed back down to its views.
            if (SetProperty(ref _isChecked, state, nameof(IsChecked))) Parent?.UpdateFromChildren();
        }
    }
}
