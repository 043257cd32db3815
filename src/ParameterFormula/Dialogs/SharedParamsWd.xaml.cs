/*
 * Lets the user pick shared parameters from a grid and confirm them for import. Rows come either
 * from the caller or from a text file the user browses to, which SharedParamParser reads. A group
 * combo box filters the grid through a collection view. Header checkboxes tick or untick the
 * visible rows, and a tick on one of several selected rows is copied to the rest. Import closes
 * the dialog with DialogResult true only when a file path is set and at least one row is ticked,
 * and the caller then reads SelectedItems and SelectedFilePath.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.ParameterFormula.Config;
using LanvoRo.ParameterFormula.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace LanvoRo.ParameterFormula.Dialogs
{
    public partial class SharedParamsWd : Window, INotifyPropertyChanged
    {
        private readonly UIApplication _uiapp;
        private readonly Document _activeDoc;
        private string _selectedFilePath;
        private ICollectionView _paramsView;
        /// <summary>
        /// True while Item_PropertyChanged copies a value to the other selected rows, so the change
        /// events those rows raise return early instead of spreading the change again.
        /// </summary>
        private bool _isUpdatingMultiSelect = false;

        // Excel parameter names — used to pre-tick Add checkboxes on load
        private readonly HashSet<string> _excelParamNames;


        public String SelectedFilePath => _selectedFilePath;

        // Selected tick-boxes items
        public List<SharedParamItem> SelectedItems =>
            SharedParameters.Where(p => p.IsSelected).ToList();
        // Data binding
        public ObservableCollection<SharedParamItem> SharedParameters { get; } = new ObservableCollection<SharedParamItem>();
        public ObservableCollection<string> GroupOptions { get; } = new ObservableCollection<string>();

        public SharedParamsWd(
            UIApplication uiapp,
            string initialFilePath = null,
            IEnumerable<SharedParamItem> initialParams = null,
            IEnumerable<string> excelParamNames = null)
        {
            _uiapp = uiapp;
            _activeDoc = uiapp.ActiveUIDocument?.Document;
            // The names are compared case-insensitively, so "width" in Excel matches "Width" in
            // the file. When no names are passed the field is null, and browsed files then fall
            // back to the header state.
            _excelParamNames = excelParamNames != null
                ? new HashSet<string>(excelParamNames, StringComparer.OrdinalIgnoreCase)
                : null;

            InitializeComponent();
            this.Icon = AppConfig.Instance.IconWindow;
            this.DataContext = this;

            //Setup Filters
            _paramsView = System.Windows.Data.CollectionViewSource.GetDefaultView(SharedParameters);
            // FilterByGroup reads CboGroup at the moment it is evaluated, so the view must be
            // refreshed whenever the combo selection changes, which CboGroup_SelectionChanged
            // does.
            _paramsView.Filter = FilterByGroup;
            // The grid is bound to the filtered view rather than to SharedParameters, so the
            // header checkboxes act on and reflect only the rows shown for the current group.
            GridParams.ItemsSource = _paramsView;
            CboGroup.ItemsSource = GroupOptions;

            if (!string.IsNullOrEmpty(initialFilePath))
            {
                _selectedFilePath = initialFilePath;
                TxtFilePath.Text = initialFilePath;
            }

            // Rows from the caller are added with their IsSelected values unchanged, and the Excel
            // names are not applied to them. Subscribing each row keeps the Import button and
            // header boxes in step with later edits.
            if (initialParams != null && initialParams.Any())
            {
                foreach (var param in initialParams)
                {
                    param.PropertyChanged += Item_PropertyChanged;
                    SharedParameters.Add(param);
                }

                UpdateGroupOptions();       // <-- this rebuilds CboGroup and resets to "All"
                UpdateImportButtonState();
                UpdateHeaderCheckBoxes();
            }
            else
            {
                UpdateGroupOptions();
            }
        }

        // ---- Filter by Group ComboBox ---- 
        private bool FilterByGroup(object obj)
        {
            if (!(obj is SharedParamItem item)) return false;
            string selectedGroup = CboGroup.SelectedItem as string;

            // An empty or null selection shows every row, which also covers the moment after
            // GroupOptions.Clear() when nothing is selected.
            if (string.IsNullOrEmpty(selectedGroup) || selectedGroup == "All")
                return true;

            return item.GroupName == selectedGroup;
        }

        // Update Grouop (for ComboBox) at top left
        private void UpdateGroupOptions()
        {
            GroupOptions.Clear();
            GroupOptions.Add("All");
            // Rows with an empty group name get no combo entry, so they can be seen only under
            // "All".
            var distinctGroups = SharedParameters
                .Select(p => p.GroupName)
                .Where(g => !string.IsNullOrEmpty(g))
                .Distinct()
                .OrderBy(g => g);

            foreach (var g in distinctGroups)
            {
                GroupOptions.Add(g);
            }
            // Every rebuild drops any earlier group filter. When the selection changes,
            // CboGroup_SelectionChanged refreshes the view and the header boxes.
            CboGroup.SelectedItem = "All";
        }

        private void CboGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _paramsView stays null until the constructor assigns it, so an earlier selection
            // change only updates the header boxes, which then read as unchecked.
            _paramsView?.Refresh();
            UpdateHeaderCheckBoxes();
        }

        // Click Browse button
        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Text Files (*.txt)|*.txt",
                Title = "Select Shared Parameter File"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                _selectedFilePath = openFileDialog.FileName;
                TxtFilePath.Text = _selectedFilePath;
                if (SharedParamParser.ParseSharedParamFile(_selectedFilePath, out List<string> groupNames,
                    out List<SharedParamItem> parsedItems,
                    out string specDiagnostic))
                {
                    // The header of an empty list is unticked by no choice of the user, so it is not followed.
                    bool selectByDefault = !SharedParameters.Any() || (ChkAllHeader.IsChecked ?? true);
                    SharedParameters.Clear();

                    foreach (var item in parsedItems)
                    {
                        item.PropertyChanged += Item_PropertyChanged;
                        // Excel names take precedence over the header, and an empty set counts as
                        // no Excel. For example, Excel {"Width"} with file rows Width and Height
                        // ticks only Width.
                        if (_excelParamNames != null && _excelParamNames.Count > 0)
                        {
                            // Pre-tick only params already defined in Excel
                            item.IsSelected = _excelParamNames.Contains(item.Name);
                        }
                        else
                        {
                            // Fallback: no Excel —> tick all
                            item.IsSelected = selectByDefault;
                        }
                        SharedParameters.Add(item);
                    }

                    UpdateGroupOptions();
                    UpdateImportButtonState();
                    UpdateHeaderCheckBoxes();
                }
                else
                {
                    // The rejected file stays as the selected path, but the list is emptied, so
                    // Import stays disabled until a valid file is loaded.
                    MessageBox.Show(string.IsNullOrEmpty(specDiagnostic) ? "Invalid Shared Parameter File Format!" : specDiagnostic,
                                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    SharedParameters.Clear();
                    UpdateGroupOptions();
                    UpdateImportButtonState();
                    UpdateHeaderCheckBoxes();
                }
            }
        }

        // ---- Handle property change from individual DataGrid rows ----
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_isUpdatingMultiSelect) return;

            if (sender is SharedParamItem changedItem)
            {
                // The change spreads only when the edited row belongs to a selection of two or
                // more rows. For example, with rows A, B and C selected, ticking A sets B and C to
                // true, and their own events stop at the guard.
                var selectedRows = GridParams.SelectedItems.Cast<SharedParamItem>().ToList();

                if (selectedRows.Count > 1 && selectedRows.Contains(changedItem))
                {
                    _isUpdatingMultiSelect = true;
                    try
                    {
                        if (e.PropertyName == "IsSelected")
                        {
                            bool newVal = changedItem.IsSelected;
                            foreach (var row in selectedRows) row.IsSelected = newVal;
                        }
                        else if (e.PropertyName == "IsInstance")
                        {
                            bool newVal = changedItem.IsInstance;
                            foreach (var row in selectedRows) row.IsInstance = newVal;
                        }
                    }
                    finally
                    {
                        _isUpdatingMultiSelect = false;
                    }
                }
            }

            // This runs once for the original change, after any copying, so the button and header
            // reflect all the rows that changed.
            if (e.PropertyName == nameof(SharedParamItem.IsSelected))
            {
                UpdateImportButtonState();
                UpdateSelectAllHeaderCheckBox();
            }
            else if (e.PropertyName == nameof(SharedParamItem.IsInstance))
            {
                UpdateInstanceHeaderCheckBox();
            }
        }

        // ---- Check SharedParameters and enable/disable Import Button ----
        private void UpdateImportButtonState()
        {
            // The check uses all rows, including those hidden by the group filter, so a ticked row
            // in another group keeps Import enabled.
            BtnImport.IsEnabled = SharedParameters.Any(p => p.IsSelected);
        }

        // ---- Update Header Checkboxes ----
        private void UpdateHeaderCheckBoxes()
        {
            UpdateSelectAllHeaderCheckBox();
            UpdateInstanceHeaderCheckBox();
        }

        private void UpdateSelectAllHeaderCheckBox()
        {
            // An empty view, for example a group with no rows, shows the header as unchecked
            // instead of as vacuously all-true.
            var visibleItems = _paramsView?.Cast<SharedParamItem>().ToList();
            if (visibleItems == null || !visibleItems.Any())
            {
                ChkAllHeader.IsChecked = false;
                return;
            }
            ChkAllHeader.IsChecked = visibleItems.All(p => p.IsSelected);
        }

        private void UpdateInstanceHeaderCheckBox()
        {
            var visibleItems = _paramsView?.Cast<SharedParamItem>().ToList();
            if (visibleItems == null || !visibleItems.Any())
            {
                ChkInstanceHeader.IsChecked = false;
                return;
            }
            ChkInstanceHeader.IsChecked = visibleItems.All(p => p.IsInstance);
        }

        // ---- Toggle all visible items by header checkbox ----
        private void ChkAllHeader_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked already holds the state after the click, and a null state is treated as
            // unchecked.
            bool isChecked = ChkAllHeader.IsChecked ?? false;
            // Only the visible rows change, so rows in other groups keep their ticks.
            var visibleItems = _paramsView?.Cast<SharedParamItem>().ToList() ?? SharedParameters.ToList();
            foreach (var param in visibleItems) param.IsSelected = isChecked;
            UpdateImportButtonState();
        }

        private void ChkInstanceHeader_Click(object sender, RoutedEventArgs e)
        {
            bool isChecked = ChkInstanceHeader.IsChecked ?? false;
            var visibleItems = _paramsView?.Cast<SharedParamItem>().ToList() ?? SharedParameters.ToList();
            // The Import button is not updated here because IsInstance does not affect whether it
            // is enabled.
            foreach (var param in visibleItems) param.IsInstance = isChecked;
        }

        // ---- "Import" Button ----
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = SharedParameters.Where(p => p.IsSelected).ToList();
            // Without a ticked row or a file path, the click does nothing and the dialog stays
            // open.
            if (!selectedItems.Any() || string.IsNullOrEmpty(_selectedFilePath))
            {
                return;
            }
            // Setting DialogResult to true tells the caller, which opened the window with
            // ShowDialog, to read SelectedItems and SelectedFilePath.
            this.DialogResult = true;
            this.Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
