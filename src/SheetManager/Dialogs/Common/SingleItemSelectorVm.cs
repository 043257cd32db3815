/*
 * Single-selection list of Revit elements sorted by name, with the first element preselected.
 * After the window closes, DialogResult tells whether OK was pressed, and SelectedItem holds the
 * chosen element.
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
    public class SingleItemSelectorVm : ViewModelBase
    {
        public string Title { get; }
        public ObservableCollection<Element> Items { get; } = new ObservableCollection<Element>();
        public ICommand OkCommand { get; }
        public Action CloseAction { get; set; }
        public bool DialogResult { get; private set; }

        private Element _selectedItem;
        public Element SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        public SingleItemSelectorVm(string title, IEnumerable<Element> availableElements)
        {
            Title = title;
            OkCommand = new RelayCommand(OnOk);

            // Because the list is sorted by Name, the element preselected below is the first one
            // alphabetically. With no input elements, SelectedItem is null.
            foreach (var element in availableElements.OrderBy(e => e.Name))
            {
                Items.Add(element);
            }

            // Select first item by default
            SelectedItem = Items.FirstOrDefault();
        }

        /// <summary>
        /// OK does not check SelectedItem, so a true DialogResult can come with a null selection
        /// when the list is empty.
        /// </summary>
        private void OnOk(object obj)
        {
            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
