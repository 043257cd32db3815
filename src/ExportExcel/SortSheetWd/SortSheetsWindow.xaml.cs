using Autodesk.Revit.DB;

using LanvoRo.ThisApp;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LanvoRo.ExportExcel.SortSheetWd
{
    public partial class SortSheetsWindow : Window
    {
        /// <summary>
        /// Shared by all six combo boxes as ItemsSource, so every box offers the same items in the
        /// same order.
        /// </summary>
        private List<SortParameter> _availableParams;
        private readonly List<ComboBox> _sortCombos;
        private readonly string _none = LanvoRo.Localization.TranslationManager.Translate("Opt_None", "<None>");
        // Flag to prevent recursion when clearing dependent combo boxes
        private bool _isUpdating = false;
        /// <summary>
        /// Settings file path; read once at construction.
        /// </summary>
        private readonly string _configPath = AppConfig.Instance.Paths.SortSettingsPath;
        public List<SortParameter> SelectedSortRules { get; private set; }
        /// <summary>
        /// The steps must run in this order: combos need items before saved rules can be selected,
        /// and the cascade must run last to disable boxes below an empty slot.
        /// </summary>
        public SortSheetsWindow(List<ViewSchedule> allSheduleViews)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            SetupLanguage();
            _availableParams = InitParametersClass.InitParameters(allSheduleViews);
            _sortCombos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };
            PopulateComboBoxes();
            LoadSettings();
            UpdateCascadingState();
        }
        private void SetupLanguage()
        {
            SortWd.Title = LanvoRo.Localization.TranslationManager.Translate("Title_SortSheets", "Sort Sheets");
            txtOrderBy.Text = LanvoRo.Localization.TranslationManager.Translate("Txt_SortOrderBy", "Order by:");
            string thenByStr = LanvoRo.Localization.TranslationManager.Translate("Txt_SortThenBy", "Then by:");
            txtThenBy1.Text = thenByStr;
            txtThenBy2.Text = thenByStr;
            txtThenBy3.Text = thenByStr;
            txtThenBy4.Text = thenByStr;
            txtThenBy5.Text = thenByStr;
            btnOk.Content = LanvoRo.Localization.TranslationManager.Translate("Btn_OK", "OK");
            btnCancel.Content = LanvoRo.Localization.TranslationManager.Translate("Btn_Cancel", "Cancel");
        }
        private void PopulateComboBoxes()
        {
            var combos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };
            foreach (var combo in combos)
            {
                // All combos reference one list, so selecting an item in one box does not remove
                // it from the others; the same parameter can be chosen twice.
                combo.ItemsSource = _availableParams;
                combo.DisplayMemberPath = "ParamName";
                // Default: <None> is always the default selection, even if it's just the first item.
                combo.SelectedItem = _availableParams.FirstOrDefault(p => p.ParamName == _none);
                combo.SelectionChanged += OnSortSelectionChanged;
            }
        }
        private void OnSortSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Avoid infinite loop if we change the selection programmatically
            if (_isUpdating) return;
            UpdateCascadingState();
        }

        /// <summary>
        /// Enforces that a box is enabled only if the box above it holds a real parameter, and that
        /// every box below a &lt;None&gt; is reset to &lt;None&gt;.
        /// </summary>
        private void UpdateCascadingState()
        {
            // Setting SelectedItem below raises SelectionChanged; the flag stops those events from
            // re-entering while this loop walks top to bottom.
            _isUpdating = true;
            try
            {
                // Iterate through the list of combos: Index 0 -> Index 1
                // Index 1 -> Index 2, etc.
                for (int i = 0; i < _sortCombos.Count - 1; i++)
                {
                    ComboBox currentCombo = _sortCombos[i];
                    ComboBox nextCombo = _sortCombos[i + 1];

                    SortParameter selectedParam = currentCombo.SelectedItem as SortParameter;
                    bool isNone = selectedParam == null || selectedParam.ParamName == _none;
                    if (isNone)
                    {
                        // IF current is None:
                        // 1. Disable the next ComboBox
                        // 2. Select its first item (which is <None>)
                        nextCombo.IsEnabled = false;
                        // Resetting here means the next iteration sees <None> and carries the
                        // reset down the whole chain, e.g. clearing box 2 resets boxes 3 to 6.
                        nextCombo.SelectedItem = _availableParams.FirstOrDefault(p => p.ParamName == _none);
                        // Since the next combo is now <None>, the following iteration
                        // clears and disables all the combos below it as well.
                    }
                    else
                    {
                        // IF current has a value:
                        // Enable the next ComboBox
                        nextCombo.IsEnabled = true;
                    }
                }
            }
            finally
            {
                // Reset in finally so a failure mid-loop does not leave the handler permanently
                // muted.
                _isUpdating = false;
            }
        }
        /// <summary>
        /// Rules are returned in combo order, skipping &lt;None&gt;, so the list holds between zero
        /// and six entries.
        /// </summary>
        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            SelectedSortRules = new List<SortParameter>();
            var combos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };
            foreach (var combo in combos)
            {
                var param = combo.SelectedItem as SortParameter;
                // We also only ignore if it is <None>.
                // The disabled state is purely visual and does not invalidate the selection logic,
                // but normally after cascading, the subsequent ones should be <None> anyway.
                if (param != null && param.ParamName != _none)
                {
                    SelectedSortRules.Add(param);
                }
            }
            // Settings are saved only on OK; Cancel leaves the previous file untouched.
            SaveSettings();
            DialogResult = true;
            Close();
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void SaveSettings()
        {
            try
            {
                var config = new SortConfiguration();
                var combos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };
                foreach (var combo in combos)
                {
                    // <None> entries are also written, keeping each saved rule at the same index
                    // as its combo box so LoadSettings can restore by position.
                    if (combo.SelectedItem is SortParameter param)
                        config.Rules.Add(new SortConfigItem { ParamName = param.ParamName, IsBuiltIn = param.IsBuiltIn, BipId = (long)param.Bip });
                }
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);
                // Write failures are swallowed, so the dialog still closes with its result even if
                // the file cannot be written.
                File.WriteAllText(_configPath, json);
            }
            catch (Exception) { }
        }
        private void LoadSettings()
        {
            // No file means every box stays on <None>.
            if (!File.Exists(_configPath)) return;
            try
            {
                string json = File.ReadAllText(_configPath);
                var config = JsonConvert.DeserializeObject<SortConfiguration>(json);
                if (config == null || config.Rules == null) return;
                var combos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };
                for (int i = 0; i < combos.Count; i++)
                {
                    // Files with fewer than six rules fill only the first boxes; extra rules
                    // beyond six are ignored.
                    if (i >= config.Rules.Count)
                    {
                        break;
                    }
                    var rule = config.Rules[i];
                    var combo = combos[i];
                    // We search in the current availableParams list to see if the parameter exists in THIS schedule
                    SortParameter match = null;
                    // Built-in parameters match by enum value, so they survive renamed or
                    // translated display names; others must match the exact name.
                    if (rule.IsBuiltIn)
                        match = _availableParams.FirstOrDefault(p => p.IsBuiltIn && (long)p.Bip == rule.BipId);
                    else
                        match = _availableParams.FirstOrDefault(p => !p.IsBuiltIn && p.ParamName == rule.ParamName);
                    // If a match is found (the parameter exists in the current schedule), we select it.
                    // Otherwise, it remains on "<None>" (the default state).
                    if (match != null)
                    {
                        // This fires SelectionChanged, which runs the cascade before the later
                        // boxes are filled; the constructor's final cascade pass fixes the end
                        // state.
                        combo.SelectedItem = match;
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
