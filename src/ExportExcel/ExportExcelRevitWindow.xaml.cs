/*
 * Code-behind for a WPF window that lists Revit schedules and lets the user check, search, drag to
 * reorder and sort them by parameters, then hands the checked ones to the view model for export to
 * Excel. The constructor binds the view model, reads saved settings, fills in missing defaults,
 * restores saved sort rules and checked state, and wraps AllViewsExtension in a filtered view
 * driven by the search box. Sorting goes through LoadRules, which reorders AllScheduleViews and
 * rebuilds AllViewsExtension through PopulateDataGrid. Because each rebuild creates new row
 * objects, the checked state is written to JSON before a rebuild and read back after it. The OK
 * handler fills defaults, validates, asks for a path when needed, saves settings, exports and
 * opens the output location.
 */
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataGrid = System.Windows.Controls.DataGrid;
using FlowDirection = System.Windows.FlowDirection;
using LanvoRo.ThisApp;
using DragEventArgs = System.Windows.DragEventArgs;
using Point = System.Windows.Point;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using LanvoRo.ExportExcel.SortSheetWd;
using LanvoRo.Localization;

namespace LanvoRo.ExportExcel;

public partial class ExportExcelRevitWindow
{
    /// <summary>
    /// Localized option texts; _none is also a marker: a sort rule whose ParamName equals it is
    /// dropped or skipped, and FileName shows it in multi-file mode.
    /// </summary>
    private readonly string _default = TranslationManager.Translate("Opt_Default", "-Default-");
    private readonly string _none = TranslationManager.Translate("Opt_None", "<None>");
    private readonly ExportExcelRevitViewModel _viewModel;
    private ObservableCollection<ViewScheduleExtension>? _fullViewScheduleExtension;
    /// <summary>
    /// Filtered view over AllViewsExtension, created at the end of the constructor; the handlers
    /// that dereference it with ! depend on that having run.
    /// </summary>
    private ICollectionView? _schedulesView;
    /// <summary>
    /// Drag state: set when a row's drag handle is pressed, then read by the mouse-move and drop
    /// handlers.
    /// </summary>
    private Point _startPoint;
    /// <summary>
    /// Can become null when the pressed handle's DataContext is not a ViewScheduleExtension; the
    /// move and drop handlers check for that.
    /// </summary>
    private ViewScheduleExtension _sourceItem = null!;


    public ExportExcelRevitWindow(ExportExcelRevitViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        InitCultureComboBox(); // items before the bound SelectedIndex reads them
        DataContext = viewModel;
        SetupLanguage();
        InitWindowTitle();
        // Saved settings are read before the Init* calls below, so those calls only fill values
        // the settings left blank or unset.
        _viewModel.ReadJson();
        InitDefaultBorderStyle();
        InitDefaultColor();
        InitPathAndFileName();
        LoadAllSchedules();
        // Taken after LoadAllSchedules has filled the list. PopulateDataGrid clears and refills
        // this same collection instance rather than replacing it, so the view stays attached after
        // later sorts.
        _schedulesView = CollectionViewSource.GetDefaultView(_viewModel.AllViewsExtension);
        _schedulesView.Filter = ScheduleFilter;
    }

    private void SetupLanguage()
    {
        Title = TranslationManager.Translate("ExportExcel_Title", "SCHEDULES TO EXCEL");
        TabExport.Header = TranslationManager.Translate("ExportExcel_TabExport", "Export To Excel");
        TabSettings.Header = TranslationManager.Translate("ExportExcel_TabSettings", "Settings");
        
        SortParaLabel.Text = TranslationManager.Translate("ExportExcel_SortBy", "Order By:");
        BtnSortingRules.Content = TranslationManager.Translate("ExportExcel_BtnRules", "Sorting Rules");
        // The placeholder goes into Tag, so Text stays empty; ScheduleFilter and the drag handler
        // treat any non-empty Text as an active search.
        SearchBox.Tag = TranslationManager.Translate("AutoLoadSchedules_Search", "Search...");
        TxtCurrentRules.Text = TranslationManager.Translate("ExportExcel_CurrentRules", "Current Rules:");
        CurrentRules.Text = TranslationManager.Translate("ExportExcel_Default", "Default");
        
        MultiSelect.Content = TranslationManager.Translate("ExportExcel_AllSchedules", "All schedules");
        
        GrpExportOptions.Header = TranslationManager.Translate("ExportExcel_GrpOptions", "Export Options");
        MultiFile.Content = TranslationManager.Translate("ExportExcel_SeparateFiles", "Separate Files");
        OneFile.Content = TranslationManager.Translate("ExportExcel_CombineFile", "Combine to Single File");
        SeparateSheets.Content = TranslationManager.Translate("ExportExcel_SeparateSheets", "Separate Sheets");
        Summary.Content = TranslationManager.Translate("ExportExcel_MergeSheet", "Merge to One Sheet");
        TxtSheetName.Tag = TranslationManager.Translate("ExportExcel_SheetNameTip", "Enter sheet name...");
        OpenFile.Content = TranslationManager.Translate("ExportExcel_OpenFile", "Open file after export");
        TryNumberFormat.Content = TranslationManager.Translate("ExportExcel_NumFormat", "Set number format:");
        BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
        
        GrpAppearance.Header = TranslationManager.Translate("ExportExcel_GrpAppearance", "Appearance");
        TxtBorderStyles.Text = TranslationManager.Translate("ExportExcel_BorderStyles", "Border Styles:");
        TxtAlignment.Text = TranslationManager.Translate("ExportExcel_Alignment", "Alignment:");
        RbAlignLeft.Content = TranslationManager.Translate("ExportExcel_Left", "Left");
        RbAlignCenter.Content = TranslationManager.Translate("ExportExcel_Center", "Center");
        
        GrpColors.Header = TranslationManager.Translate("ExportExcel_GrpColors", "Colors");
        ChkTabColor.Content = TranslationManager.Translate("ExportExcel_TabColor", "Tab color");
        ChkHeaderColor.Content = TranslationManager.Translate("ExportExcel_HeaderColor", "Header color");
        
        GrpFilePath.Header = TranslationManager.Translate("ExportExcel_GrpFilePath", "File & Path");
        RememberPath.Content = TranslationManager.Translate("ExportExcel_RememberPath", "Always use the path and file name:");
        TxtSaveAs.Text = TranslationManager.Translate("ExportExcel_SaveAs", "Save as...");
        TxtFileNameLbl.Text = TranslationManager.Translate("ExportExcel_FileName", "File name:");
        
        GrpUserInfo.Header = TranslationManager.Translate("ExportExcel_GrpUserInfo", "User Info");
        AddUserName.Content = TranslationManager.Translate("ExportExcel_AddUserName", "Add user name on the first Excel row:");
    }


    /// <summary>
    /// With no usable saved rules, the list order is left as loaded and only the label is set;
    /// otherwise LoadRules sorts and rebuilds the rows. The checked state is read last so it lands
    /// on the row objects that LoadRules has just created.
    /// </summary>
    private void LoadAllSchedules()
    {
        // Load from settings first (Single Source of Truth)
        List<SortParameter>? savedRules = LoadSettingsForStatus();
        
        if (savedRules == null || savedRules.Count == 0)
        {
            CurrentRules.Text = _default; 
        }
        else
        {
            LoadRules(savedRules);
        }
        _viewModel.ReadJsonCheckedSchedules();
    }

    /// <summary>
    /// Returns null when the settings file is missing, has no Rules, or fails to read or parse.
    /// Otherwise it returns the saved rules that still match a parameter on the current schedules,
    /// in saved order. For example, saved [A, B, C] where C no longer exists gives [A, B]. An empty
    /// result is possible, and the caller treats it the same as null.
    /// </summary>
    private List<SortParameter>? LoadSettingsForStatus()
    {
        string path = AppConfig.Instance.Paths.SortSettingsPath;
        if (!File.Exists(path)) return null;
        
        try 
        {
            string json = File.ReadAllText(path);
            SortConfiguration? config = Newtonsoft.Json.JsonConvert.DeserializeObject<SortConfiguration>(json);
            
            if (config?.Rules == null) return null;

            // Candidate parameters taken from the current schedules; a saved rule with no
            // candidate here is dropped without a message.
            List<SortParameter> validParams = InitParametersClass.InitParameters(_viewModel.AllScheduleViews);
            List<SortParameter> restored = new List<SortParameter>();

            // Limit to 6
            for (int i = 0; i < 6; i++)
            {
                if (i >= config.Rules.Count) break;
                SortConfigItem rule = config.Rules[i];
                
                // Find match in valid params
                SortParameter? match = null;
                if (rule.IsBuiltIn)
                {
                    // Built-in rules match by comparing the saved numeric id with the parameter's
                    // enum value cast to long; other rules match by exact name.
                    match = validParams.FirstOrDefault(p => p.IsBuiltIn && (long)p.Bip == rule.BipId);
                }
                else
                {
                    match = validParams.FirstOrDefault(p => !p.IsBuiltIn && p.ParamName == rule.ParamName);
                }

                if (match != null)
                {
                    // A matching parameter that is itself the <None> option is not restored as a
                    // rule.
                    if (match.ParamName != _none)
                        restored.Add(match);
                }
            }
            return restored;
        }
        catch(Exception) 
        {
            // Any read or parse failure falls back to the default order, so a broken settings file
            // does not stop the window from opening.
            return null;
        }
    }

    private void InitWindowTitle()
    {
        // Appends the version to the existing title with +=, so it expects a title to be set
        // already.
        MainWindow.Title += $@" - VER: {AppConfig.AssemVersion}";
        Icon = AppConfig.Instance.IconWindow;
    }

    private void InitCultureComboBox()
    {
        CultureComboBox.ItemsSource = NumberCultures.Cultures;
    }

    private void InitDefaultBorderStyle()
    {
        // With no saved style, the entry at index 4 of BorderStyles is used, which needs that list
        // to have at least five entries.
        if (string.IsNullOrWhiteSpace(_viewModel.SeStyle))
            _viewModel.SeStyle = _viewModel.BorderStyles[4];
    }

    private void InitDefaultColor()
    {
        // A non-negative SeColorIndex counts as a saved colour and is kept. Otherwise the tab
        // colour is switched on and the first listed colour is used, or a transparent entry named
        // with the default text if the list is empty.
        if (_viewModel.SeColorIndex >= 0) return;
        _viewModel.TabColorCheck = true;
        _viewModel.SeColor = _viewModel.ColorList.FirstOrDefault() ?? new ColorInfo(_default, System.Drawing.Color.Transparent);
    }

    /// <summary>
    /// In one-file mode PathX is a full file path that is split for display: "C:\Out\Project.xlsx"
    /// gives Browse "C:\Out" and FileName "Project". In multi-file mode PathX is a folder shown as
    /// it is, and the file name box is disabled and shows &lt;None&gt;.
    /// </summary>
    private void InitPathAndFileName()
    {
        if (_viewModel.OneFile)
        {
            FileName.IsEnabled = true;
            if (!string.IsNullOrWhiteSpace(_viewModel.PathX))
            {
                Browse.Text = System.IO.Path.GetDirectoryName(_viewModel.PathX) ?? string.Empty;
            }

            FileName.Text = System.IO.Path.GetFileNameWithoutExtension(_viewModel.PathX);
        }
        else
        {
            FileName.IsEnabled = false;
            Browse.Text = _viewModel.PathX;
            FileName.Text = _none;
        }
    }

    private void btnOk_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Defaults run first so that PathX is rebuilt from the Browse and FileName boxes
            // before EnsureSavePath checks it.
            EnsureDefaultSettings();

            if (!ValidateSchedules()) return;

            if (!EnsureSavePath()) return;

            if (!ValidateRememberPath()) return;

            // What the user chose is what opens next time.
            _viewModel.WriteJson();
            _viewModel.WriteJsonCheckedSchedules();
            // Settings are written before export, so they are kept even when ExportSchedules
            // returns false; in that case the window stays open.
            if (!_viewModel.ExportSchedules(_viewModel.AllViewsExtension.Where(v => v.IsSelected).ToList())) return;

            OpenExportedFile();
            Close();
        }
        catch (Exception ex)
        {
            // Any exception during validation, saving or export is shown and the window is closed.
            new LanvoRoConnect.ShowError(ex).Show();
            Close();
        }
    }

    private void EnsureDefaultSettings()
    {
        // In one-file mode with neither sheet option chosen, both are switched on so the workbook
        // still gets content.
        if (_viewModel.OneFile && !_viewModel.SeparateSheet && !_viewModel.Summary)
        {
            _viewModel.SeparateSheet = true;
            _viewModel.Summary = true;
        }

        if (_viewModel.Summary && string.IsNullOrWhiteSpace(_viewModel.SheetName))
            _viewModel.SheetName = TranslationManager.Translate("ExportExcel_AllSchedules", "All Schedules");

        // PathX is rebuilt from the boxes: Browse "C:\Out" and FileName "Report" give
        // "C:\Out\Report.xlsx". In multi-file mode the folder text is used. If neither case
        // applies, PathX keeps its previous value.
        if (_viewModel.OneFile && !string.IsNullOrWhiteSpace(Browse.Text) && !string.IsNullOrWhiteSpace(FileName.Text))
        {
            _viewModel.PathX = System.IO.Path.Combine(Browse.Text, $"{FileName.Text}.xlsx");
        }
        else if (_viewModel.MultiFile && !string.IsNullOrWhiteSpace(Browse.Text))
        {
            _viewModel.PathX = Browse.Text;
        }
    }

    private bool ValidateSchedules()
    {
        if (_viewModel.AllViewsExtension.Any(v => v.IsSelected)) return true;
        LanvoRoMessageBox.MyMsgBox.Show(TranslationManager.Translate("Msg_SelectSchedule", "Please select at least 1 schedule!"), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
        return false;
    }

    private bool EnsureSavePath()
    {
        // The dialog is skipped only when a path exists and the remember box is checked; in every
        // other case the user is asked again, even if a path is already set. Cancelling returns
        // false and stops the export.
        if (!string.IsNullOrEmpty(_viewModel.PathX) && RememberPath.IsChecked == true) return true;

        // Chưa chọn path -> tự động mở dialog lưu file/chọn folder
        if (_viewModel.OneFile)
        {
            if (!new BrowseSavePath().BrowseSaveFile(false, _viewModel.Doc.Title)) return false;
            _viewModel.PathX = BrowseSavePath.SavePath;
            Browse.Text = System.IO.Path.GetDirectoryName(_viewModel.PathX) ?? string.Empty;
            FileName.Text = System.IO.Path.GetFileNameWithoutExtension(_viewModel.PathX);
        }
        else
        {
            if (!new BrowseSavePath().BrowseFolder()) return false;
            _viewModel.PathX = BrowseSavePath.FolderPath;
            Browse.Text = _viewModel.PathX;
        }

        return true;
    }

    private bool ValidateRememberPath()
    {
        // Only enforced when the remembered path is on. In multi-file mode FileName shows <None>,
        // so the first check does not block.
        if (_viewModel.RememberPath && string.IsNullOrEmpty(FileName.Text))
        {
            LanvoRoMessageBox.MyMsgBox.Show(
                TranslationManager.Translate("Msg_ScheduleNameBlank", "The schedule name should not be blank!"),
                "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }

        if (_viewModel.RememberPath && string.IsNullOrEmpty(Browse.Text))
        {
            LanvoRoMessageBox.MyMsgBox.Show(
                TranslationManager.Translate("Msg_ExcelEmpty",
                    "The Excel file is empty! The app only can import Excel files with text type value."), "LanvoRo Notification!",
                MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }

        return true;
    }

    private void OpenExportedFile()
    {
        // Mở folder chứa file (MultiFile thì là folder, OneFile thì là folder chứa file)
        string folderPath = _viewModel.MultiFile ? _viewModel.PathX : (System.IO.Path.GetDirectoryName(_viewModel.PathX) ?? string.Empty);
        if (!string.IsNullOrEmpty(folderPath))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folderPath)
            {
                UseShellExecute = true
            });
        } 
        // UseShellExecute makes the shell open the path with its associated program.
        if (_viewModel.OpenFile && !string.IsNullOrEmpty(_viewModel.PathX))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_viewModel.PathX)
            {
                UseShellExecute = true
            });
        }
    }


    private void SelectAll_Checked(object sender, RoutedEventArgs e)
    {
        // Walks the filtered view, so only rows matching the current search are checked; hidden
        // rows keep their state. SelectNone_Checked below does the same to uncheck them.
        foreach (ViewScheduleExtension item in _schedulesView!)
        {
            item.IsSelected = true;
        }
    }

    private void SelectNone_Checked(object sender, RoutedEventArgs e)
    {
        foreach (ViewScheduleExtension item in _schedulesView!)
        {
            item.IsSelected = false;
        }
    }

    /// <summary>
    /// Reads OneFile as already updated by the clicked option and saves settings at once, so the
    /// mode persists even if the window is closed without exporting.
    /// </summary>
    private void FileMode_OnClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.OneFile)
        {
            FileName.IsEnabled = true;
            FileName.Text = System.IO.Path.GetFileNameWithoutExtension(_viewModel.PathX);
        }
        else
        {
            FileName.IsEnabled = false;
            FileName.Text = _none;
            if (!string.IsNullOrWhiteSpace(_viewModel.PathX))
            {
                // A PathX that is already a folder is kept; a file path gives its folder.
                Browse.Text = Directory.Exists(_viewModel.PathX) ? _viewModel.PathX : System.IO.Path.GetDirectoryName(_viewModel.PathX) ?? string.Empty;
            }
        }

        _viewModel.WriteJson();
    }

    private void DragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Position is taken relative to the window (null), and the move handler measures against
        // the same reference.
        _startPoint = e.GetPosition(null);
        FrameworkElement? element = sender as FrameworkElement;
        _sourceItem = (element?.DataContext as ViewScheduleExtension)!;
    }

    private void DragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // No drag starts while a search is active.
        if (!string.IsNullOrEmpty(SearchBox.Text)) return;
        if (e.LeftButton != MouseButtonState.Pressed || _sourceItem == null) return;
        Point mousePos = e.GetPosition(null);
        // A drag starts only after the pointer has moved beyond the system minimum distance on
        // either axis; smaller moves are treated as clicks.
        if (Math.Abs(mousePos.X - _startPoint.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(mousePos.Y - _startPoint.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;

        if (sender is DependencyObject source) DragDrop.DoDragDrop(source, _sourceItem, DragDropEffects.Move);
    }

    /// <summary>
    /// Finds the row under the drop point and moves the dragged item to that row's index: dragging
    /// the item at index 5 onto index 2 puts it at 2 and shifts the items from 2 to 4 down by one.
    /// If the grid is bound to some other collection, the same move is also applied to
    /// AllViewsExtension so both orders match.
    /// </summary>
    private void DataGrid_Drop(object sender, DragEventArgs e)
    {
        DataGridRow? dataGridRow = GetDataGridRow(e.OriginalSource as DependencyObject);
        if (dataGridRow == null) return;
        ViewScheduleExtension? targetItem = dataGridRow.DataContext as ViewScheduleExtension;
        if (_sourceItem == null || targetItem == null || ReferenceEquals(_sourceItem, targetItem)) return;
        ObservableCollection<ViewScheduleExtension>? itemsSource = DataGridExcel.ItemsSource as ObservableCollection<ViewScheduleExtension>;
        if (itemsSource != null)
        {
            int sourceIndex = itemsSource.IndexOf(_sourceItem);
            int targetIndex = itemsSource.IndexOf(targetItem);
            if (sourceIndex != -1 && targetIndex != -1)
            {
                itemsSource.Move(sourceIndex, targetIndex);
            }
        }

        if (!ReferenceEquals(itemsSource, _viewModel.AllViewsExtension))
        {
            ObservableCollection<ViewScheduleExtension> masterList = _viewModel.AllViewsExtension;
            int sourceIndex = masterList.IndexOf(_sourceItem);
            int targetIndex = masterList.IndexOf(targetItem);
            if (sourceIndex != -1 && targetIndex != -1)
            {
                masterList.Move(sourceIndex, targetIndex);
            }
        }
    }

    private DataGridRow? GetDataGridRow(DependencyObject? dep)
    {
        // Climbs the visual tree until it reaches a row or the grid itself. Reaching the grid, for
        // a drop on a header or an empty area, or running out of parents, gives null.
        while (dep is not null and not DataGridRow and not DataGrid)
            dep = VisualTreeHelper.GetParent(dep);

        return dep as DataGridRow;
    }

    private void btnBrowse_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.OneFile)
        {
            // One-file mode: a save dialog with no existence checks and .xlsx as the default
            // extension, suggesting the document title as the name. Cancelling changes nothing.
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            string tempFolder = System.IO.Path.GetTempPath() + "\\FQUL";
            dlg.InitialDirectory = System.IO.Path.GetFullPath(tempFolder);
            dlg.Title = "Save Excel Files";
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = false;
            dlg.DefaultExt = "xlsx";
            dlg.Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.FileName = _viewModel.Doc.Title;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                _viewModel.PathX = dlg.FileName;
                Browse.Text = System.IO.Path.GetDirectoryName(_viewModel.PathX) ?? string.Empty;
                FileName.Text = System.IO.Path.GetFileNameWithoutExtension(_viewModel.PathX);
            }
        }
        else
        {
            // Multi-file mode picks a folder; PathX becomes that folder.
            Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            if (dlg.ShowDialog() == true)
            {
                _viewModel.PathX = dlg.SelectedPath;
                Browse.Text = _viewModel.PathX;
            }
        }
    }

    /// <summary>
    /// Empty search shows every row; otherwise it is a case-insensitive substring match on Name, so
    /// "lev" matches "Level Schedule". Items that are not ViewScheduleExtension are hidden.
    /// </summary>
    private bool ScheduleFilter(object item)
    {
        if (string.IsNullOrEmpty(SearchBox.Text))
            return true;

        ViewScheduleExtension? schedule = item as ViewScheduleExtension;
        return schedule != null && schedule.Name.IndexOf(SearchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Re-runs ScheduleFilter over every item after each keystroke.
        _schedulesView!.Refresh();
    }

    private void RuleBtn_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Save current selection status before refreshing/sorting
            _viewModel.WriteJsonCheckedSchedules();

            SortSheetsWindow sortWindow = new SortSheetsWindow(_viewModel.AllScheduleViews)
            {
                Owner = this //Truyền cửa sổ hiện tại vào SortSheetWindow
            };
            bool? showDialog = sortWindow.ShowDialog();
            try
            {
                {
                    _viewModel.AllViewsExtension.Clear();
                    // A cancelled dialog or an empty rule list gives a natural sort by name. Digit
                    // runs are padded to ten digits, so "Sched 2" becomes "Sched 0000000002" and
                    // sorts before "Sched 0000000010". This branch reorders only the rows;
                    // AllScheduleViews keeps its previous order.
                    if (showDialog != true || sortWindow.SelectedSortRules.Count == 0)
                    {
                        CurrentRules.Text = _default;
                        PopulateDataGrid(_viewModel.AllScheduleViews.OrderBy(sheet =>
                                Regex.Replace(sheet.Name, @"(\d+)", m => m.Value.PadLeft(10, '0')),
                            new AlphanumericComparer()).ToList()); // Sort a-b-c-d  
                        _viewModel.ReadJsonCheckedSchedules();
                        return;
                    }

                    List<SortParameter> list = sortWindow.SelectedSortRules;
                    LoadRules(list);

                    //Sync state after sort
                    _viewModel.ReadJsonCheckedSchedules();
                }
            }
            catch (Exception e1)
            {
                LanvoRoMessageBox.MyMsgBox.Show(e1.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { }
        }
        catch (Exception e1)
        {
            LanvoRoMessageBox.MyMsgBox.Show(e1.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// All wrappers are built before the list is cleared, so a failure while building leaves the
    /// existing rows in place and only shows the message.
    /// </summary>
    private void PopulateDataGrid(List<ViewSchedule> allScheduleViews)
    {
        List<ViewScheduleExtension> extendedSheets = new List<ViewScheduleExtension>();
        try
        {
            int count = allScheduleViews.Count;
            for (int i = 0; i < count; i++)
            {
                ViewSchedule sheet = allScheduleViews[i];
                ViewScheduleExtension extendedSheet = new ViewScheduleExtension(sheet);
                extendedSheets.Add(extendedSheet);
            }

            _viewModel.AllViewsExtension.Clear();
            foreach (ViewScheduleExtension item in extendedSheets)
            {
                _viewModel.AllViewsExtension.Add(item);
            }
        }
        catch (Exception e)
        {
            LanvoRoMessageBox.MyMsgBox.Show(e.Message, "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    /// <summary>
    /// Needs at least one rule, because rules[0] is read without a check; the callers check the
    /// count first. The first rule is always applied, and later rules equal to &lt;None&gt; are
    /// skipped. Rules [Level, Number] sort by Level, then by Number within each Level, and the
    /// label reads "Level &gt; Number".
    /// </summary>
    private void LoadRules(List<SortParameter> rules)
    {
        List<ViewSchedule>? allScheduleViews = null;
        List<string> ruleNameList = new List<string>();
        AlphanumericComparer comparer = new AlphanumericComparer();

        IOrderedEnumerable<ViewSchedule>? ordered = null;

        SortParameter firstRule = rules[0];
        ruleNameList.Add(firstRule.ParamName);

        // Sort rule thứ nhất
        ordered = _viewModel.AllScheduleViews.OrderBy(x => GetParamValue(x, firstRule), comparer);
        // Sort đến rule cuối cùng
        for (int i = 1; i < rules.Count; i++)
        {
            SortParameter rule = rules[i];
            if (rule.ParamName.Equals(_none))
                continue;
            ruleNameList.Add(rule.ParamName);
            // rule is declared inside the loop, so each ThenBy keeps its own rule. This matters
            // because the sort runs later, at ToList.
            ordered = ordered.ThenBy(x => GetParamValue(x, rule), comparer);
        }

        // The deferred OrderBy/ThenBy chain runs here, reading parameter values through
        // GetParamValue.
        allScheduleViews = ordered.ToList();
        // Invoke runs the label update on the label's UI thread and waits for it to finish before
        // the list is replaced.
        CurrentRules.Dispatcher.Invoke(() =>
        {
            CurrentRules.Text = string.Join(" > ", ruleNameList);
        });
        
        // The sorted list replaces AllScheduleViews, so the sort order is kept in the view model
        // as well as in the rows.
        _viewModel.AllScheduleViews = allScheduleViews;

        PopulateDataGrid(_viewModel.AllScheduleViews);
    }

    /// <summary>
    /// Built-in rules read the parameter by enum, and others look it up by name. A missing
    /// parameter or one without a value gives an empty string, so every schedule still gets a key.
    /// The formatted display value is preferred, with the raw string as fallback.
    /// </summary>
    private string GetParamValue(ViewSchedule sheet, SortParameter rule)
    {
        if (sheet == null) return "";
        Parameter? param = null;
        if (rule.IsBuiltIn)
            param = sheet.get_Parameter(rule.Bip);
        else
            param = sheet.LookupParameter(rule.ParamName);
        if (param == null || !param.HasValue)
        {
            return ""; // Giá trị rỗng khi không có param hoặc không lấy được giá trị
        }

        return param.AsValueString() ?? param.AsString() ?? "";
    }
}
