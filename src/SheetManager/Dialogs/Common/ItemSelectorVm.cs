/*
 * Builds a checkbox list of Revit elements sorted by name, pre-checking each item whose id is in
 * the given set. After the window closes, DialogResult tells whether OK was pressed, and
 * GetSelectedIds returns the ids of the items checked at that moment.
 */
using Autodesk.Revit.DB;
using LanvoRo.Localization;
using LanvoRo.Others;
using LanvoRo.SheetManager.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LanvoRo.SheetManager.Dialogs.Common
{
    public class ItemSelectorVm : ViewModelBase
    {
        public string Title { get; }
        public ObservableCollection<SimpleItemVm> Items { get; } = new ObservableCollection<SimpleItemVm>();
        public ICommand OkCommand { get; }

        // Action to close the window
        public Action CloseAction { get; set; }
        public bool DialogResult { get; private set; }

        public ItemSelectorVm(string title, IEnumerable<Element> availableElements, HashSet<ElementId> initiallySelectedIds)
        {
            Title = title;
            OkCommand = new RelayCommand(OnOk);

            // OrderBy is stable, so elements with equal names keep their incoming order.
            foreach (var element in availableElements.OrderBy(e => e.Name))
            {
                bool isChecked = initiallySelectedIds.Contains(element.Id);
                Items.Add(new SimpleItemVm(element.Id, element.Name, isChecked));
            }
        }

        public List<ElementId> GetSelectedIds()
        {
            // This reads the live IsChecked state, so it reflects the user's clicks even after a
            // cancelled close. Only DialogResult distinguishes OK from other closes.
            return Items.Where(i => i.IsChecked).Select(i => i.ItemId).ToList();
        }

        private void OnOk(object obj)
        {
            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
