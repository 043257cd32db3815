/*
 * Shows the active Revit document's schedules in a WPF list, filters them as the user types, and
 * opens the clicked one as the active view. The constructor sets the localized texts and then
 * collects the schedules into a list. That list is wrapped in a default collection view whose
 * filter reads the search box, and each text change refreshes the view. If no schedules qualify,
 * the dialog shows a notice and closes itself while still inside the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanvoRo.DynamicData.Dialogs
{
    public partial class AutoLoadSchedules : Window
    {
        private UIDocument _uiDoc;
        private List<ViewSchedule> _viewSchedules;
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
            this.Title = LanvoRo.Localization.TranslationManager.Translate("AutoLoadSchedules_Title", "MODIFY 1 SCHEDULE");
            TxtSelectSchedule.Text = LanvoRo.Localization.TranslationManager.Translate("AutoLoadSchedules_Select", "Select one schedule");
            SearchTextBox.Tag = LanvoRo.Localization.TranslationManager.Translate("AutoLoadSchedules_Search", "Search...");
            ColScheduleName.Header = LanvoRo.Localization.TranslationManager.Translate("AutoLoadSchedules_ColName", "Schedule Name");
        }

        private void LoadSchedules(UIApplication uiapp)
        {
            _uiDoc = uiapp.ActiveUIDocument;
            PopulateDataGrid();

            // Focus is set after the window has loaded, so the user can type in the search box
            // straight away.
            Loaded += delegate { SearchTextBox.Focus(); };
        }

        private void PopulateDataGrid()
        {
            Document doc = _uiDoc.Document;

            // Templates, titleblock revision schedules and internal keynote schedules are left
            // out. The sort pads every run of digits to ten characters with leading zeros, so
            // numbers compare by value: 'Level 2' becomes 'Level 0000000002' and sorts before
            // 'Level 10' ('Level 0000000010').
            _viewSchedules = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule && !v.IsInternalKeynoteSchedule)
                .OrderBy(s => Regex.Replace(s.Name, @"(\d+)", match => match.Value.PadLeft(10, '0')))
                .ToList();

            if (!_viewSchedules.Any())
            {
                LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(LanvoRo.Localization.TranslationManager.Translate("Msg_NoSchedules", "No schedules available!"), "LanvoRo Notification!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                Close();
                // This early return leaves _schedulesView null, which is why the text-changed
                // handler refreshes it with a null-conditional call.
                return;
            }

            _schedulesView = CollectionViewSource.GetDefaultView(_viewSchedules);
            _schedulesView.Filter = FilterSchedules;

            ScheduleListView.ItemsSource = _schedulesView;
        }

        private bool FilterSchedules(object item)
        {
            // An empty search box shows every schedule. Otherwise a schedule passes when its name
            // contains the text, ignoring case, so 'lev' matches 'Level 1 Doors'.
            if (string.IsNullOrEmpty(SearchTextBox.Text)) return true;
            ViewSchedule schedule = item as ViewSchedule;
            if (schedule == null || string.IsNullOrEmpty(schedule.Name)) return false;
            return schedule.Name.IndexOf(SearchTextBox.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => _schedulesView?.Refresh();

        private void ScheduleItem_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ListViewItem item = sender as ListViewItem;
                if (item != null && item.DataContext is ViewSchedule schedule)
                {
                    // Setting ActiveView opens the schedule in Revit. If that throws, the
                    // exception text is shown and the dialog stays open with no result set.
                    _uiDoc.ActiveView = schedule;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(ex.ToString(), "LanvoRo Notification!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
            }
        }
    }
}
