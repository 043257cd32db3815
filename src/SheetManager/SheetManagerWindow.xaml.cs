/*
 * Code-behind for a WPF window over a SheetManagerVm that lists Revit sheets, translates its
 * labels and reorders the sheet rows by sort rules. On construction it reads a JSON sort
 * configuration from the configured path, matches up to six stored rules to parameters found on
 * the sheets, and reorders the rows in place through LoadRules. LoadRules chains OrderBy and
 * ThenBy with an alphanumeric comparer and takes its keys from GetParamValue. The sorting button
 * opens SortSheetsWindow; cancelling it or picking no rules falls back to a sheet-number sort.
 * Checkbox clicks spread across a multi-row selection, moves go to the view model, and closing
 * disposes the view model's transaction group.
 */
using LanvoRo.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LanvoRo.ThisApp;
using Autodesk.Revit.DB;
using LanvoRo.ExportExcel.Dialogs.SortSheets;
using LanvoRo.ExportExcel.Helpers;
using LanvoRo.SheetManager.ViewModels;
using Newtonsoft.Json;

namespace LanvoRo.SheetManager
{
    public partial class SheetManagerWindow : Window
    {
        /// <summary>
        /// Text shown in CurrentRules when no rule is in effect.
        /// </summary>
        private readonly string _default = TranslationManager.Translate("Txt_SortDefault", "Default");
        /// <summary>
        /// Placeholder parameter name; rules are compared to this translated text by string
        /// equality, so only a ParamName equal to it is treated as "no rule".
        /// </summary>
        private readonly string _none = TranslationManager.Translate("Opt_None", "<None>");

        public SheetManagerWindow(SheetManagerVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            // DataContext has to be set before LoadAndApplySortRules runs, because that method and
            // every handler below reach the view model only through the DataContext type check.
            DataContext = vm;
            // Lets the view model close this window without referencing it.
            vm.CloseAction = Close;

            // Labels are set first, so CurrentRules gets its final text from the sort step that
            // follows.
            SetupLanguage();
            LoadAndApplySortRules();
        }

        private void SetupLanguage()
        {
            Title = TranslationManager.Translate("SheetManager_Title", "Sheet Manager");

            // Group Headers
            GrpBatchActions.Header = TranslationManager.Translate("SheetManager_GrpBatchActions", "Batch Actions");

            // Menu Items
            BtnBatchDelete.Content = TranslationManager.Translate("SheetManager_MenuDelete", "Delete Selected Sheets");
            BtnBatchReNumber.Content = TranslationManager.Translate("SheetManager_MenuReNumber", "Re-Number Sheets");
            BtnBatchAutoRename.Content = TranslationManager.Translate("SheetManager_MenuAutoRename", "Auto Rename Sheets");
            BtnBatchRenameSections.Content = TranslationManager.Translate("SheetManager_MenuRenameSections", "Rename Section Views");
            BtnBatchAlignViews.Content = TranslationManager.Translate("SheetManager_MenuAlignViews", "Auto Align Views");
            BtnBatchSyncCropRegion.Content = TranslationManager.Translate("SheetManager_MenuSyncCropRegion", "Sync Crop Region");

            // Tooltips
            BtnImportExcel.ToolTip = TranslationManager.Translate("SheetManager_TipImportExcel", "Import sheet data from Excel file");
            BtnSortingRules.ToolTip = TranslationManager.Translate("SheetManager_TipSortingRules", "Configure sheet sorting rules");
            BtnAddSheet.ToolTip = TranslationManager.Translate("SheetManager_TipAddSheet", "Add new sheet");
            BtnMoveUp.ToolTip = TranslationManager.Translate("SheetManager_TipMoveUp", "Move Up");
            BtnMoveDown.ToolTip = TranslationManager.Translate("SheetManager_TipMoveDown", "Move Down");
            BtnBatchDelete.ToolTip = TranslationManager.Translate("SheetManager_TipBatchDelete", "Delete selected sheets from model");
            BtnBatchReNumber.ToolTip = TranslationManager.Translate("SheetManager_TipBatchReNumber", "Re-number selected sheets sequentially");
            BtnBatchAutoRename.ToolTip = TranslationManager.Translate("SheetManager_TipBatchAutoRename", "Auto rename selected sheets");
            BtnBatchRenameSections.ToolTip = TranslationManager.Translate("SheetManager_TipBatchRenameSections", "Rename section views placed on selected sheets");
            BtnBatchAlignViews.ToolTip = TranslationManager.Translate("SheetManager_TipBatchAlignViews", "Automatically align views across selected sheets");
            BtnBatchSyncCropRegion.ToolTip = TranslationManager.Translate("SheetManager_TipBatchSyncCropRegion", "Sync crop region across selected sheets");

            // Columns
            ColSheetNumber.Header = TranslationManager.Translate("SheetManager_ColSheetNumber", "Sheet Number");
            ColSheetName.Header = TranslationManager.Translate("SheetManager_ColSheetName", "Sheet Name");
            ColTitleblock.Header = TranslationManager.Translate("SheetManager_ColTitleblock", "Titleblock");
            ColPlacedViews.Header = TranslationManager.Translate("SheetManager_ColPlacedViews", "Placed Views");
            ColPlacedSchedule.Header = TranslationManager.Translate("SheetManager_ColPlacedSchedule", "Placed Schedule");
            ColPlacedLegend.Header = TranslationManager.Translate("SheetManager_ColPlacedLegend", "Placed Legend");
            ColScale.Header = TranslationManager.Translate("SheetManager_ColScale", "Scale");
            ColIssuedDate.Header = TranslationManager.Translate("SheetManager_ColIssuedDate", "Issued date");
            ColInSheetList.Header = TranslationManager.Translate("SheetManager_ColInSheetList", "In Sheet List");
            
            BtnApply.Content = TranslationManager.Translate("General_Apply", "Apply");
            BtnApply.ToolTip = TranslationManager.Translate("SheetManager_TipApply", "Apply all changes to Revit model");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");

            BtnSortingRules.Content = TranslationManager.Translate("ExportExcel_BtnSortingRules", "Sorting Rules");
            // The trailing space separates this label from the rule text shown next to it in
            // CurrentRules.
            TxtCurrentRules.Text = TranslationManager.Translate("ExportExcel_CurrentRules", "Current Rules:") + " ";
        }

        private void LoadAndApplySortRules()
        {
            if (DataContext is SheetManagerVm vm)
            {
                var rules = LoadSettingsForStatus(vm);
                // A null list means no file, unreadable JSON or no Rules; an empty list means no
                // stored rule matched. Both show the default label but leave the row order
                // untouched, unlike the cancel path in SortingRulesButton_Click.
                if (rules == null || rules.Count == 0)
                {
                    CurrentRules.Text = _default;
                    return;
                }
                
                // Apply rules
                LoadRules(rules, vm);
            }
        }

        private List<SortParameter> LoadSettingsForStatus(SheetManagerVm vm)
        {
            // Returns null when the file is absent, so a first run without saved rules is not an
            // error.
            string configPath = AppConfig.Instance.Paths.SortSettingsPath;
            if (!File.Exists(configPath)) return null;

            try
            {
                string json = File.ReadAllText(configPath);
                SortConfiguration config = JsonConvert.DeserializeObject<SortConfiguration>(json);
                
                if (config == null || config.Rules == null) return null;

                // Rows with no Revit sheet are left out, so parameters are discovered only from
                // real sheets.
                var sampleSheets = vm.Sheets.Select(s => s.Sheet).Where(s => s != null).ToList();
                var allKnownParams = InitParametersClass.InitParameters(sampleSheets);

                var resultRules = new List<SortParameter>();
                
                // At most six stored rules are read: with eight stored, only the first six are
                // tried; with three, the loop breaks at i = 3.
                for (int i = 0; i < 6; i++)
                {
                    if (i >= config.Rules.Count) break;
                    var rule = config.Rules[i];

                    SortParameter match = null;
                    if (rule.IsBuiltIn)
                    {
                         // Built-in rules match on the numeric parameter id cast to long, shared
                         // rules on the exact name. A rule with no match is dropped, so the rules
                         // after it move up one priority level.
                         match = allKnownParams.FirstOrDefault(p => p.IsBuiltIn && (long)p.Bip == rule.BipId);
                    }
                    else
                    {
                         match = allKnownParams.FirstOrDefault(p => !p.IsBuiltIn && p.ParamName == rule.ParamName);
                    }

                    if (match != null && match.ParamName != _none) 
                    {
                         resultRules.Add(match);
                    }
                }
                
                return resultRules;
            }
            catch
            {
                // Any read or deserialization failure is treated the same as having no saved
                // rules.
                return null;
            }
        }

        private void SortingRulesButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SheetManagerVm vm)
            {
                try
                {
                    // Ensure we have proper Revit Sheets
                    var sheets = vm.Sheets.Select(s => s.Sheet).Where(s => s != null).ToList();
                    
                    var win = new LanvoRo.ExportExcel.Dialogs.SortSheets.SortSheetsWindow(sheets);
                    win.Owner = this;
                    var result = win.ShowDialog();
                    
                    try
                    {
                        // result is a nullable bool, so this covers both false and null;
                        // cancelling or confirming an empty selection resets to the number sort.
                        if (result != true || !win.SelectedSortRules.Any())
                        {
                            CurrentRules.Text = _default;
                            // DEFAULT SORT: Sort by Sheet Number
                            var sortedSheets = vm.Sheets.OrderBy(item => 
                            {
                                if (item.SheetNumber == null) return "";
                                // Each digit run is padded to ten digits so a text comparison
                                // sorts numerically: "A2" becomes "A0000000002" and "A10" becomes
                                // "A0000000010", so A2 sorts before A10. Runs longer than ten
                                // digits are left as they are.
                                return Regex.Replace(item.SheetNumber, @"(\d+)", m => m.Value.PadLeft(10, '0'));
                            }, new LanvoRo.ExportExcel.Dialogs.SortSheets.AlphanumericComparer()).ToList();

                            // Clearing and re-adding keeps the same collection instance that the
                            // grid is bound to.
                            vm.Sheets.Clear();
                            foreach (var item in sortedSheets) vm.Sheets.Add(item);
                            return;
                        }
                        
                        var selectedRules = win.SelectedSortRules;
                        LoadRules(selectedRules, vm);
                    } 
                    catch (Exception ex) 
                    {
                        // The inner handler reports errors from sorting; the outer one reports
                        // errors from building or showing the dialog.
                        MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                     MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void LoadRules(List<SortParameter> rules, SheetManagerVm vm)
        {
             // One comparer instance is shared by every key in the chain.
             var comparer = new LanvoRo.ExportExcel.Dialogs.SortSheets.AlphanumericComparer();
             
             var ruleNameList = new List<string>();
             IOrderedEnumerable<SheetItemVm> orderedItems = null;

             // First rule
             var firstRule = rules[0];
             ruleNameList.Add(firstRule.ParamName);
             
             orderedItems = vm.Sheets.OrderBy(item => GetParamValue(item, firstRule), comparer);

             // Subsequent rules
             for (int i = 1; i < rules.Count; i++)
             {
                 var rule = rules[i];
                 // Later rules named with the placeholder add no sort level and are left out of
                 // the label.
                 if (rule.ParamName.Equals(_none)) continue;
                 
                 ruleNameList.Add(rule.ParamName);
                 // rule is declared inside the loop body, so each ThenBy lambda captures its own
                 // rule instead of the last one.
                 orderedItems = orderedItems.ThenBy(item => GetParamValue(item, rule), comparer);
             }

             // The sort is materialized before Clear. Deferred ordering would otherwise read
             // vm.Sheets after it had been emptied and produce no rows.
             var sortedItems = orderedItems.ToList();

             // Update UI
             CurrentRules.Dispatcher.Invoke(() => 
             {
                 // Two rules give a label such as "Sheet Number > Sheet Name".
                 CurrentRules.Text = string.Join(" > ", ruleNameList);
             });

             vm.Sheets.Clear();
             foreach (var item in sortedItems) vm.Sheets.Add(item);
        }

        private string GetParamValue(SheetItemVm itemVm, SortParameter rule)
        {
            // Returning "" instead of null gives the comparer a non-null key for every row.
            if (itemVm == null) return "";
            
            // Handle special cases for BuiltIn params that might map to ViewModel properties
            if ((rule.IsBuiltIn && (long)rule.Bip == -1007401L) || rule.ParamName == "Sheet Number") return itemVm.SheetNumber ?? "";
            if ((rule.IsBuiltIn && (long)rule.Bip == -1007400L) || rule.ParamName == "Sheet Name") return itemVm.SheetName ?? "";
            if ((rule.IsBuiltIn && (long)rule.Bip == -1006322L) || rule.ParamName == "Sheet Issue Date" || rule.ParamName == "Issued date") return itemVm.IssuedDate ?? "";
            
            // Generic Parameter Lookup (Using Sheet)
            var sheetElement = itemVm.Sheet;
            // A row with no sheet element sorts with an empty key.
            if (sheetElement == null) return "";

            Parameter p = null;
            // Built-in rules look up the parameter by enum and other rules look it up by name,
            // which returns the first parameter carrying that name.
            if (rule.IsBuiltIn)
                p = sheetElement.get_Parameter(rule.Bip);
            else
                p = sheetElement.LookupParameter(rule.ParamName);
            
            if (p == null || !p.HasValue) return "";
            
            // The formatted display value is preferred, then the raw string, then "".
            return p.AsValueString() ?? p.AsString() ?? "";
        }

        // --- Manual / Batch Actions ---
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox == null) return;

            // The click comes from a checkbox inside a grid cell, so the row is found from the
            // element and the item is taken from the row's DataContext.
            var row = DataGridRow.GetRowContainingElement(checkBox);
            if (row == null) return;

            if (row.DataContext is SheetItemVm item)
            {
                bool isChecked = checkBox.IsChecked == true;

                // If row is selected and multiple rows selected, apply to all selected
                if (SheetsDataGrid.SelectedItems.Contains(item) && SheetsDataGrid.SelectedItems.Count > 1)
                {
                    foreach (var selectedItem in SheetsDataGrid.SelectedItems)
                    {
                        if (selectedItem is SheetItemVm vm)
                        {
                            vm.IsSelected = isChecked;
                        }
                    }
                }
                else
                {
                    item.IsSelected = isChecked;
                }
            }
        }

        private void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SheetManagerVm vm)
            {
                // The selected rows are copied to a list before the view model reorders the
                // collection they come from.
                var selected = SheetsDataGrid.SelectedItems.Cast<SheetItemVm>().ToList();
                vm.MoveItemsUp(selected);
            }
        }

        private void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SheetManagerVm vm)
            {
                var selected = SheetsDataGrid.SelectedItems.Cast<SheetItemVm>().ToList();
                vm.MoveItemsDown(selected);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // This runs on every close, whether through Apply, Cancel or the window frame, so the
            // view model's transaction group is released whichever way the window ends.
            if (DataContext is SheetManagerVm vm) vm.DisposeTransactionGroup();
        }
    }
}
