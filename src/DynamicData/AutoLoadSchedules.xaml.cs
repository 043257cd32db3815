/*
 * Shows a picker window listing the active document's schedules and opens the one the user clicks.
 * The constructor applies translated labels, then collects ordinary schedules, excluding
 * templates, title-block revision schedules and internal keynote schedules. It binds them through
 * a filterable collection view that the search box refreshes on each keystroke. Clicking an item
 * makes that schedule Revit's active view and closes with DialogResult true. If no schedules
 * exist, the user is told and the window closes itself with false once loaded.
 */
using Autodesk.Revit.DB;

using Autodesk.Revit.UI;

using LanvoRo.LanvoRoMessageBox;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LanvoRo.DynamicData
{
    public partial class AutoLoadSchedules : Window
    {
        private UIDocument _uiDoc;
        /// <summary>
        /// Sorted schedule list that backs the collection view.
        /// </summary>
        private List<ViewSchedule> _viewSchedules;
        /// <summary>
        /// Stays null when the document has no schedules, because PopulateDataGrid returns before
        /// creating it.
        /// </summary>
        private ICollectionView _schedulesView;
        public AutoLoadSchedules(UIApplication uiapp)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            SetupLanguage();
            LoadSchedules(uiapp);
        }
        private void SetupLanguage()
        {
            Title = LanvoRo.Localization.TranslationManager.Translate("AutoLoadSchedules_Title", "MODIFY 1 SCHEDULE");
            TxtSelectSchedule.Text = LanvoRo.Localization.TranslationManager.Translate("AutoLoadSchedules_Select", "Select one schedule");
            SearchTextBox.Tag = LanvoRo.Localization.TranslationManager.Translate("AutoLoadSchedules_Search", "Search...");
            ColScheduleName.Header = LanvoRo.Localization.TranslationManager.Translate("AutoLoadSchedules_ColName", "Schedule Name");
        }
        private void LoadSchedules(UIApplication uiapp)
        {
            _uiDoc = uiapp.ActiveUIDocument;
            PopulateDataGrid();

            // The SearchTextBox is focused only after the window has fully loaded,
            // ensuring it will receive keyboard input.
            Loaded += (s, e) => SearchTextBox.Focus();
        }
        private void PopulateDataGrid()
        {
            Document doc = _uiDoc.Document;
            _viewSchedules = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule && !v.IsInternalKeynoteSchedule)
                .OrderBy(s => Regex.Replace(s.Name, @"(\d+)", match => match.Value.PadLeft(10, '0')))
                .ToList();
            if (!_viewSchedules.Any())
            {
                // Runs inside the constructor, so the message appears before the window itself is
                // shown.
                MyMsgBox.Show(LanvoRo.Localization.TranslationManager.Translate("Msg_NoSchedules", "No schedules available!"), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                // Closed once shown, so the caller's ShowDialog returns false.
                Loaded += (s, e) => DialogResult = false;
                return;
            }
            _schedulesView = CollectionViewSource.GetDefaultView(_viewSchedules);
            // Filter is evaluated per item and re-run whenever the view is refreshed from the
            // search box.
            _schedulesView.Filter = FilterSchedules;
            ScheduleListView.ItemsSource = _schedulesView;
        }
        private bool FilterSchedules(object item)
        {
            // An empty search box shows every schedule.
            if (string.IsNullOrEmpty(SearchTextBox.Text))
                return true;
            if (!(item is ViewSchedule schedule) || string.IsNullOrEmpty(schedule.Name))
                return false;
            // Case-insensitive substring match, so "flo" matches "Floor Schedule".
            return schedule.Name.IndexOf(SearchTextBox.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The view is null when no schedules were found, so typing then does nothing.
            _schedulesView?.Refresh(); // The '?' operator ensures this only runs if _schedulesView is not null
        }
        private void ScheduleItem_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (sender is ListViewItem container && container.DataContext is ViewSchedule schedule)
                {
                    // Switching Revit's active view can throw; the message box below reports it
                    // and the window stays open.
                    _uiDoc.ActiveView = schedule;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MyMsgBox.Show(ex.ToString(), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }
    }
}
