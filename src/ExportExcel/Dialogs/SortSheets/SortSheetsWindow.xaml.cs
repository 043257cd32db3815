/*
 * Dialog offering six combo boxes that form an ordered chain of sort keys for sheets or schedules.
 * The constructors build the parameter list, fill every combo, restore the last saved choices from
 * a JSON file, and then apply a cascade that disables and resets every level after a "<None>".
 * Each selection change reruns that cascade, with a flag guarding against re-entry. OK collects
 * the non-None choices in order into SelectedSortRules and saves all six slots to the same file.
 */
using Autodesk.Revit.DB;
using LanvoRo.ExportExcel.Helpers;
using LanvoRo.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
// JSON support
using Newtonsoft.Json;
using LanvoRo.ThisApp;

namespace LanvoRo.ExportExcel.Dialogs.SortSheets;

public partial class SortSheetsWindow
{
    // Danh sách tham số đã lọc (User Group)
    private List<SortParameter> _availableParams;

    // Danh sách các ComboBox để quản lý theo chỉ số
    private readonly List<ComboBox> _sortCombos;

    // Text cho lựa chọn <None>
    private readonly string _none = TranslationManager.Translate("Opt_None", "<None>");

    // Flag to prevent recursion during cascading updates
    private bool _isUpdating = false;

    // Kết quả
    public List<SortParameter> SelectedSortRules { get; private set; }
    /// <summary>
    /// Read by LoadSettings when the dialog opens and overwritten by SaveSettings on OK.
    /// </summary>
    private readonly string _configPath = AppConfig.Instance.Paths.SortSettingsPath;

    /// <summary>
    /// Steps must run in this order: PopulateComboBoxes sets the ItemsSource that LoadSettings
    /// selects from, and _sortCombos must be filled before UpdateCascadingState reads it.
    /// </summary>
    public SortSheetsWindow(List<ViewSchedule> allSheduleViews)
    {
        InitializeComponent();
        Icon = AppConfig.Instance.IconWindow;

        SetupLanguage();
        // 1. Init Params
        _availableParams = Helpers.InitParametersClass.InitParameters(allSheduleViews);

        // 2. Init List of ComboBoxes
        _sortCombos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };

        // 3. Populate
        PopulateComboBoxes();

        // 4. Load Settings before updating initial state (cascading)
        LoadSettings();

        // 5. Update initial state (cascading)
        UpdateCascadingState();
    }

    /// <summary>
    /// Same steps as the schedule constructor, with parameters gathered from sheets instead.
    /// </summary>
    public SortSheetsWindow(List<ViewSheet> allSheets)
    {
        InitializeComponent();
        Icon = AppConfig.Instance.IconWindow;

        SetupLanguage();
        // 1. Init Params
        _availableParams = Helpers.InitParametersClass.InitParameters(allSheets);

        // 2. Init List of ComboBoxes
        _sortCombos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };

        // 3. Populate
        PopulateComboBoxes();

        // 4. Load Settings before updating initial state (cascading)
        LoadSettings();

        // 5. Update initial state (cascading)
        UpdateCascadingState();
    }

    /// <summary>
    /// The five "Then by" labels belong to combos two to six; the first combo uses "Order by".
    /// </summary>
    private void SetupLanguage()
    {
        this.SortWd.Title = TranslationManager.Translate("Title_SortSheets", "Sort Sheets");
        this.txtOrderBy.Text = TranslationManager.Translate("Txt_SortOrderBy", "Order by:");
        
        string thenByStr = TranslationManager.Translate("Txt_SortThenBy", "Then by:");
        this.txtThenBy1.Text = thenByStr;
        this.txtThenBy2.Text = thenByStr;
        this.txtThenBy3.Text = thenByStr;
        this.txtThenBy4.Text = thenByStr;
        this.txtThenBy5.Text = thenByStr;

        this.btnOk.Content = TranslationManager.Translate("Btn_OK", "OK");
        this.btnCancel.Content = TranslationManager.Translate("Btn_Cancel", "Cancel");
    }

    /// <summary>
    /// All six combos share one list, so nothing stops the same parameter from being picked at
    /// several levels. If no item has the "&lt;None&gt;" name, each combo starts unselected, which
    /// the cascade also treats as None.
    /// </summary>
    private void PopulateComboBoxes()
    {
        var combos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };

        foreach (var combo in combos)
        {
            combo.ItemsSource = _availableParams;
            combo.DisplayMemberPath = "ParamName";
            
            // Default selection: <None> (Index 0 usually, but set explicitly if needed)
            combo.SelectedItem = _availableParams.FirstOrDefault(p => p.ParamName == _none);

            // Add Event Handler
            combo.SelectionChanged += OnSortSelectionChanged;
        }
    }

    /// <summary>
    /// UpdateCascadingState assigns SelectedItem on later combos, which raises this event again;
    /// the flag makes those nested calls return at once.
    /// </summary>
    private void OnSortSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdating) return;
        UpdateCascadingState();
    }

    /// <summary>
    /// A single forward pass is enough, because each target is reset before it becomes the next
    /// source. Example: level 1 = Sheet Number, level 2 = None. At i=0 level 2 is enabled; at i=1
    /// level 3 is forced to None; at i=2 level 3 is now None, so level 4 is forced too, and so on
    /// to level 6.
    /// </summary>
    private void UpdateCascadingState()
    {
        _isUpdating = true;
        try
        {
            // Iterate through pairs: (0,1), (1,2), (2,3), (3,4), (4,5)
            // If Source is None, Target must be None and Disabled.
            for (int i = 0; i < _sortCombos.Count - 1; i++)
            {
                var sourceCombo = _sortCombos[i];
                var targetCombo = _sortCombos[i + 1];

                var sourceItem = sourceCombo.SelectedItem as SortParameter;
                // An empty selection counts as None, so an unselected combo also locks every level
                // after it.
                bool isSourceNone = sourceItem == null || sourceItem.ParamName == _none;

                if (isSourceNone)
                {
                    // Force Target to None
                    targetCombo.IsEnabled = false;
                    targetCombo.SelectedItem = _availableParams.FirstOrDefault(p => p.ParamName == _none);
                }
                else
                {
                    targetCombo.IsEnabled = true;
                }
            }
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        SelectedSortRules = new List<SortParameter>();

        var combos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };

        foreach (var combo in combos)
        {
            // The cascade keeps every level after the first None at None, so this loop yields a
            // contiguous run of rules in combo order.
            if (combo.SelectedItem is SortParameter param)
            {
                if (param.ParamName != _none)
                {
                    SelectedSortRules.Add(param);
                }
            }
        }

        SaveSettings();
        this.DialogResult = true;
        this.Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }

    // ==========================================
    // CONFIG SAVING/LOADING
    // ==========================================
    private void SaveSettings()
    {
        // Any failure, such as an unwritable path, is swallowed; OK still closes the dialog with a
        // true result.
        try
        {
            var config = new SortConfiguration();
            var combos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };

            foreach (var combo in combos)
            {
                if (combo.SelectedItem is SortParameter param)
                {
                    // None selections are stored too, so each rule's position in the file matches
                    // its combo index when LoadSettings reads it back.
                    config.Rules.Add(new SortConfigItem
                    {
                        ParamName = param.ParamName,
                        IsBuiltIn = param.IsBuiltIn,
                        BipId = (long)param.Bip
                    });
                }
            }

            string json = JsonConvert.SerializeObject(config, Formatting.Indented);
            File.WriteAllText(_configPath, json);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The handlers are already attached, so each restored selection reruns the cascade; restoring
    /// in index order sets each earlier level before a later one.
    /// </summary>
    private void LoadSettings()
    {
        if (!File.Exists(_configPath)) return;

        try
        {
            string json = File.ReadAllText(_configPath);
            var config = JsonConvert.DeserializeObject<SortConfiguration>(json);
            if (config == null || config.Rules == null) return;

            var combos = new List<ComboBox> { cbSort1, cbSort2, cbSort3, cbSort4, cbSort5, cbSort6 };

            for (int i = 0; i < combos.Count; i++)
            {
                // If there are fewer saved rules than combos, the remaining combos keep their
                // default selection.
                if (i >= config.Rules.Count) break;

                var rule = config.Rules[i];
                var combo = combos[i];

                SortParameter matchedParam = null;
                // Built-in parameters are matched by enum value and all others by name. A rule
                // with no match leaves its combo unchanged.
                if (rule.IsBuiltIn)
                {
                    matchedParam = _availableParams.FirstOrDefault(p => p.IsBuiltIn && (long)p.Bip == rule.BipId);
                }
                else
                {
                    matchedParam = _availableParams.FirstOrDefault(p => !p.IsBuiltIn && p.ParamName == rule.ParamName);
                }

                if (matchedParam != null)
                {
                    combo.SelectedItem = matchedParam;
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
