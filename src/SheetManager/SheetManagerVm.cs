/*
 * Runs a sheet-management window for the active Revit document. It loads every sheet into editable
 * rows, lets the user change numbers, names, title blocks, scales and placed views in a grid, and
 * runs batch commands on the checked rows. The constructor starts a TransactionGroup that stays
 * open for the whole session, and each command runs its own Transactions inside it, so Cancel
 * rolls them all back and Apply commits them. Every command except Cancel first writes the pending
 * grid edits with ApplyGridEditsToRevit, so its work starts from a model that matches the grid.
 * Item_PropertyChanged keeps the header check box in step and copies some edits from one checked
 * row to the other checked rows. Numbers move through temporary values before their final ones so
 * that swapped values do not collide, and the increment helpers compute the numbers and letters
 * that follow.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using LanvoRo.Others;
using LanvoRo.SheetManager.Dialogs.AlignViews;
using LanvoRo.SheetManager.Dialogs.AutoRename;
using LanvoRo.SheetManager.Dialogs.Common;
using LanvoRo.SheetManager.Dialogs.NewSheet;
using LanvoRo.SheetManager.Dialogs.SectionRename;
using LanvoRo.SheetManager.Dialogs.SheetGen;
using LanvoRo.SheetManager.ViewModels;
using LanvoRo.SheetManager.Dialogs.SyncCrop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Visibility = System.Windows.Visibility;
using LanvoRo.Localization;
using LanvoRo.ExportExcel.Dialogs.SortSheets;

namespace LanvoRo.SheetManager
{
    /// <summary>
    /// Holds the state of one window session: the open transaction group, the rows bound to the
    /// grid and the title block types offered in each row. The group started in the constructor is
    /// ended by OnApply, OnCancel or DisposeTransactionGroup.
    /// </summary>
    public class SheetManagerVm : ViewModelBase
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Group opened in the constructor. It gathers the Transactions committed while it is open:
        /// rolling it back undoes them all, and committing it keeps them.
        /// </summary>
        private readonly Autodesk.Revit.DB.TransactionGroup _tg;
        /// <summary>
        /// Set by OnApply before it commits the group, and by DisposeTransactionGroup after its own
        /// commit. The closing path then does not write the grid edits and commit a second time.
        /// </summary>
        private bool _isApplied;
        /// <summary>
        /// Re-entrancy guard for Item_PropertyChanged. While it is true, a property change raised
        /// by copying a value onto other checked rows, or by the auto-rename loop, is not copied on
        /// again.
        /// </summary>
        private bool _isPropagatingChange;
        /// <summary>
        /// Set when the user cancels the progress window during loading. Sheets then holds only the
        /// rows loaded up to that point.
        /// </summary>
        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Tri-state header check box. It is true when every row is checked, false when none is or
        /// the grid is empty, and null when the rows are mixed. Setting true or false checks or
        /// unchecks each row, and setting null changes no rows.
        /// </summary>
        public bool? AllSelected
        {
            get => _allSelected;
            set
            {
                if (SetProperty(ref _allSelected, value) && value.HasValue)
                {
                    // Each row change fires Item_PropertyChanged, which calls UpdateAllSelected.
                    // That method writes the backing field directly, so this setter is not entered
                    // again.
                    foreach (var sheet in Sheets) sheet.IsSelected = value.Value;
                }
            }
        }

        private SheetItemVm _selectedSheet;
        public SheetItemVm SelectedSheet
        {
            get => _selectedSheet;
            set => SetProperty(ref _selectedSheet, value);
        }

        /// <summary>
        /// Recomputed on each read. UpdateAllSelected raises its change notification whenever a
        /// row's check state or the collection changes.
        /// </summary>
        public bool HasSelectedSheets => Sheets.Any(s => s.IsSelected);

        /// <summary>
        /// Rows in grid order. This order, not Revit's, gives the last row used by OnAddNewSheet,
        /// the numbering order in batch renumbering and the source sheet or view chosen for
        /// alignment and crop sync.
        /// </summary>
        public ObservableCollection<SheetItemVm> Sheets { get; } = new();
        /// <summary>
        /// Title block types sorted by family name and then type name. LoadData refills the list,
        /// and it is passed to every SheetItemVm and to the new-sheet dialog.
        /// </summary>
        public ObservableCollection<FamilySymbol> AvailableTitleblocks { get; } = new();

        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand AddNewSheetCommand { get; }
        public ICommand BatchDeleteCommand { get; }
        public ICommand BatchReNumberCommand { get; }
        public ICommand BatchAutoRenameCommand { get; }
        public ICommand BatchRenameSectionsCommand { get; }
        public ICommand BatchAlignViewsCommand { get; }
        public ICommand BatchSyncCropRegionCommand { get; }
        public ICommand ImportExcelCommand { get; }

        /// <summary>
        /// Supplied by the window and invoked at the end of OnApply and OnCancel. When it is unset,
        /// those commands still commit or roll back, but nothing closes.
        /// </summary>
        public Action CloseAction { get; set; }

        /// <summary>
        /// Starts unchecked. UpdateAllSelected writes this field directly after each row or
        /// collection change.
        /// </summary>
        private bool? _allSelected = false;

        /// <summary>
        /// The group is started before any command can run, so all later transactions nest inside
        /// it. Loading comes last, after the commands and the collection hook exist, so the header
        /// state follows the rows as they are added.
        /// </summary>
        public SheetManagerVm(UIApplication uiApp)
        {
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument.Document;
            _tg = new Autodesk.Revit.DB.TransactionGroup(_doc, "Sheet Manager Group");
            _tg.Start();

            ApplyCommand = new RelayCommand(OnApply);
            CancelCommand = new RelayCommand(OnCancel);
            AddNewSheetCommand = new RelayCommand(OnAddNewSheet);
            // All batch commands share CanBatchAction, so they are enabled only while at least one
            // row is checked.
            BatchDeleteCommand = new RelayCommand(OnBatchDelete, CanBatchAction);
            BatchReNumberCommand = new RelayCommand(OnBatchReNumber, CanBatchAction);
            BatchAutoRenameCommand = new RelayCommand(OnBatchAutoRename, CanBatchAction);
            BatchRenameSectionsCommand = new RelayCommand(OnBatchRenameSections, CanBatchAction);
            BatchAlignViewsCommand = new RelayCommand(OnBatchAlignViews, CanBatchAction);
            BatchSyncCropRegionCommand = new RelayCommand(OnBatchSyncCropRegion, CanBatchAction);
            ImportExcelCommand = new RelayCommand(OnImportExcel);

            // Adds, removals and clears refresh the header check box and HasSelectedSheets. This
            // includes the Clear at the start of each load and the removals in OnBatchDelete.
            Sheets.CollectionChanged += (s, e) =>
            {
                UpdateAllSelected();
            };

            LoadDataWithProgress();
        }

        /// <summary>
        /// Writes the grid edits first, shows the sheet-generation dialog modally, then rebuilds
        /// every row from the model. The rows are recreated, so check marks and the selected row
        /// are not kept.
        /// </summary>
        private void OnImportExcel(object obj)
        {
            // save TitleblockSelector combobox
            ApplyGridEditsToRevit();

            var sheetGenVm = new SheetGenVm(_uiApp);
            var sheetGenWindow = new SheetGenWindow(sheetGenVm)
            {
                Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
            };

            sheetGenWindow.ShowDialog();

            // reload sheets
            LoadDataWithProgress();
        }

        /// <summary>
        /// Suggests a number after the last row in the grid and a default title block, then shows
        /// the new-sheet dialog. On OK it creates the sheet in its own transaction and appends a
        /// selected row. The default title block is the selected row's, then the last row's, then
        /// the first available type. It is null when the model has no title block types.
        /// </summary>
        private void OnAddNewSheet(object obj)
        {
            ApplyGridEditsToRevit();

            var lastItem = Sheets.LastOrDefault();
            string currSheetNumber = lastItem?.SheetNumber;
            string nextSheetNumber = GetNextSheetNumber(currSheetNumber);

            string currSheetName = "Unknown";

            FamilySymbol defaultTitleblock = SelectedSheet?.SelectedTitleblock;
            if (defaultTitleblock == null)
                defaultTitleblock = lastItem?.SelectedTitleblock;
            if (defaultTitleblock == null)
                defaultTitleblock = AvailableTitleblocks.FirstOrDefault();

            var vm = new NewSheetVm(
                nextSheetNumber, 
                currSheetName, 
                defaultTitleblock,
                AvailableTitleblocks);

            var window = new NewSheetWindow(vm)
            {
                Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
            };

            window.ShowDialog();

            if (vm.DialogResult)
            {
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(_doc, "Add New Sheet"))
                {
                    t.Start();

                    // A missing title block choice becomes InvalidElementId, which
                    // ViewSheet.Create accepts and which gives a sheet without a title block.
                    ElementId tblockId = vm.SelectedTitleblock?.Id ?? ElementId.InvalidElementId;

                    // A family symbol must be active before an instance of it is placed.
                    // Regenerate lets the activation take effect before ViewSheet.Create uses the
                    // symbol.
                    if (tblockId != ElementId.InvalidElementId && !vm.SelectedTitleblock.IsActive)
                    {
                        vm.SelectedTitleblock.Activate();
                        _doc.Regenerate();
                    }

                    ViewSheet newSheet = ViewSheet.Create(_doc, tblockId);
                    // These assignments throw when the number already exists or a value is not
                    // allowed. The transaction is then rolled back, no row is added and the user
                    // is told why.
                    try
                    {
                        newSheet.SheetNumber = vm.SheetNumber;
                        newSheet.Name = vm.SheetName;
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        MessageBox.Show(ex.Message);
                        return;
                    }

                    // The row gets the title block chosen in the dialog and the three selection
                    // callbacks, so its view, schedule and legend pickers run through SelectViews,
                    // SelectSchedules and SelectLegends.
                    var newItem = new SheetItemVm(
                        newSheet,
                        AvailableTitleblocks,
                        vm.SelectedTitleblock,
                        SelectViews,
                        SelectSchedules,
                        SelectLegends
                    );
                    // Subscribed like the rows from LoadData, so check-box changes and multi-row
                    // edits also work on the new row.
                    newItem.PropertyChanged += Item_PropertyChanged;
                    Sheets.Add(newItem);
                    SelectedSheet = newItem;

                    // The row is added before Commit. The transaction then belongs to the session
                    // group, and Cancel undoes it.
                    t.Commit();
                }
            }
        }

        /// <summary>
        /// Increments the last run of digits and keeps the text around it and the digit count.
        /// "A-101" gives prefix "A-", digits "101" and the result "A-102". "S009b" gives "S010b",
        /// and "99" gives "100" because padding never shortens. Null or empty gives "101". Text
        /// without digits, or with a final run that does not parse as int, gets " 1" appended.
        /// </summary>
        public static string GetNextSheetNumber(string current)
        {
            if (string.IsNullOrEmpty(current))
                return "101";

            // Find the last numeric portion in string
            int end = current.Length - 1;
            // Scans back from the end, past any trailing non-digits, to the last digit of the
            // final number.
            while (end >= 0 && !char.IsDigit(current[end]))
                end--;

            if (end < 0)
            {
                // No number found at all, like "PLAN"
                return current + " 1";
            }

            // Walks left over the contiguous digits so that start and end bound the final number.
            // In "A-101" start stops at 1 and end is 4.
            int start = end;
            while (start >= 0 && char.IsDigit(current[start]))
                start--;

            start++; // adjust start back into valid range

            string prefix = current.Substring(0, start);
            string suffix = current.Substring(end + 1);
            string numStr = current.Substring(start, end - start + 1);

            // Parsing fails for a run too large for int, for example eleven digits, which falls
            // through to the append case.
            if (int.TryParse(numStr, out int num))
            {
                int next = num + 1;
                // Preserve zero padding! E.g. 002 → 003
                string nextStr = next.ToString().PadLeft(numStr.Length, '0');
                return prefix + nextStr + suffix;
            }

            // Fallback: just append " 1"
            return current + " 1";
        }

        /// <summary>
        /// Refills AvailableTitleblocks and Sheets from the model. Title block types are read first
        /// because each row is built against that list. For each sheet it reports progress, builds
        /// a row with the type of the sheet's first title block instance, and subscribes the row.
        /// It returns false when the cancel callback reports true, and the rows added so far stay
        /// in Sheets.
        /// </summary>
        private bool LoadData(Action<int, int, string> progressCallback = null, Func<bool> isCancelledCallback = null)
        {
            var titleblocks = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .OrderBy(tb => tb.FamilyName).ThenBy(tb => tb.Name)
                .ToList();

            AvailableTitleblocks.Clear();
            foreach (var tb in titleblocks)
            {
                AvailableTitleblocks.Add(tb);
            }

            // Sheets are ordered by number with the default string comparer, so "A-10" comes
            // before "A-2".
            var sheets = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber)
                .ToList();

            Sheets.Clear();
            int total = sheets.Count;
            for (int i = 0; i < total; i++)
            {
                // Checked before each sheet, so a cancel stops loading at the next row instead of
                // after the whole model.
                if (isCancelledCallback != null && isCancelledCallback())
                    return false;

                var sheet = sheets[i];
                progressCallback?.Invoke(i + 1, total, sheet.SheetNumber + " - " + sheet.Name);

                // The collector is limited to elements owned by this sheet. Only the first title
                // block found sets the row's type, and a sheet without one gets null.
                var titleblockInstance = new FilteredElementCollector(_doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .FirstOrDefault();

                FamilySymbol currTblockType = titleblockInstance?.Symbol;

                var item = new SheetItemVm(
                    sheet,
                    AvailableTitleblocks,
                    currTblockType,
                    SelectViews,
                    SelectSchedules,
                    SelectLegends);
                item.PropertyChanged += Item_PropertyChanged;
                Sheets.Add(item);
            }

            return true;
        }

        /// <summary>
        /// Shows a modeless progress window and runs LoadData on the UI thread with callbacks that
        /// update it, then closes the window. It returns false and sets IsCancelled when the user
        /// cancelled, and true otherwise.
        /// </summary>
        private bool LoadDataWithProgress()
        {
            LoadingWindow loadingWindow = new LoadingWindow();
            
            // The owner is the active WPF window other than the loading window itself. When no
            // window is active, the Revit main window handle becomes the owner through
            // WindowInteropHelper, so the window still centres over Revit.
            Window activeWindow = Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive && w != loadingWindow);

            if (activeWindow != null)
            {
                loadingWindow.Owner = activeWindow;
                loadingWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                new WindowInteropHelper(loadingWindow) { Owner = _uiApp.MainWindowHandle };
                loadingWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            loadingWindow.Show();

            // Fetch data quickly using a basic progress callback
            bool success = LoadData((current, total, statusText) => {
                // The percentage is current / total * 100, so sheet 25 of 200 gives 12.5. The text
                // shows the counter and the sheet's number and name.
                loadingWindow.UpdateProgress((double)current / total * 100, $"{TranslationManager.Translate("SheetManager_LoadingProgress", "Loading sheet")} {current}/{total}: {statusText}");
                // Force window update
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            }, () => loadingWindow.IsCancelled);
            
            loadingWindow.Close();

            // Both the return value and the window flag are checked, so a cancel clicked after the
            // last row still marks the session as cancelled.
            if (!success || loadingWindow.IsCancelled)
            {
                IsCancelled = true;
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Handles PropertyChanged for every row. A check-box change refreshes the header and the
        /// command state and stops there. Any other change on a checked row, while no propagation
        /// is running, is copied to the other checked rows when it is Scale, SelectedTitleblock,
        /// AppearsInSheetList, SheetName or IssuedDate. For example, with three rows checked,
        /// changing the title block on one gives the other two the same type.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SheetItemVm.IsSelected))
            {
                UpdateAllSelected();
                // Makes WPF run CanBatchAction again, so the batch buttons enable or disable as
                // the selection changes.
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // Placed after the IsSelected branch, so selection changes still update the header
            // while values are being copied.
            if (_isPropagatingChange)
                return;

            // Edits on an unchecked row stay on that row only.
            if (sender is SheetItemVm changedItem && changedItem.IsSelected)
            {
                if (e.PropertyName == nameof(SheetItemVm.Scale))
                {
                    try
                    {
                        // Setting the flag before the loop keeps each copy from starting its own
                        // round of propagation. The finally block clears it even if a setter
                        // throws.
                        _isPropagatingChange = true;
                        foreach (var otherItem in Sheets)
                        {
                            if (otherItem.IsSelected && otherItem != changedItem)
                            {
                                // Only differing values are assigned, so rows that already match
                                // raise no change notification.
                                if (otherItem.Scale != changedItem.Scale)
                                {
                                    otherItem.Scale = changedItem.Scale;
                                }
                            }
                        }
                    }
                    finally
                    {
                        _isPropagatingChange = false;
                    }
                }
                else if (e.PropertyName == nameof(SheetItemVm.SelectedTitleblock))
                {
                    try
                    {
                        _isPropagatingChange = true;
                        foreach (var otherItem in Sheets)
                        {
                            if (otherItem.IsSelected && otherItem != changedItem)
                            {
                                if (otherItem.SelectedTitleblock != changedItem.SelectedTitleblock)
                                {
                                    otherItem.SelectedTitleblock = changedItem.SelectedTitleblock;
                                }
                            }
                        }
                    }
                    finally
                    {
                        _isPropagatingChange = false;
                    }
                }
                else if (e.PropertyName == nameof(SheetItemVm.AppearsInSheetList))
                {
                    try
                    {
                        _isPropagatingChange = true;
                        foreach (var otherItem in Sheets)
                        {
                            if (otherItem.IsSelected && otherItem != changedItem)
                            {
                                if (otherItem.AppearsInSheetList != changedItem.AppearsInSheetList)
                                {
                                    otherItem.AppearsInSheetList = changedItem.AppearsInSheetList;
                                }
                            }
                        }
                    }
                    finally
                    {
                        _isPropagatingChange = false;
                    }
                }
                else if (e.PropertyName == nameof(SheetItemVm.SheetName))
                {
                    try
                    {
                        _isPropagatingChange = true;
                        foreach (var otherItem in Sheets)
                        {
                            if (otherItem.IsSelected && otherItem != changedItem)
                            {
                                if (otherItem.SheetName != changedItem.SheetName)
                                {
                                    otherItem.SheetName = changedItem.SheetName;
                                }
                            }
                        }
                    }
                    finally
                    {
                        _isPropagatingChange = false;
                    }
                }
                else if (e.PropertyName == nameof(SheetItemVm.IssuedDate))
                {
                    try
                    {
                        _isPropagatingChange = true;
                        foreach (var otherItem in Sheets)
                        {
                            if (otherItem.IsSelected && otherItem != changedItem)
                            {
                                if (otherItem.IssuedDate != changedItem.IssuedDate)
                                {
                                    otherItem.IssuedDate = changedItem.IssuedDate;
                                }
                            }
                        }
                    }
                    finally
                    {
                        _isPropagatingChange = false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes _allSelected and raises the notifications directly instead of using the
        /// AllSelected setter, because that setter would push the value back onto every row. With 3
        /// of 5 rows checked the result is null, with 5 of 5 it is true, and an empty grid gives
        /// false.
        /// </summary>
        private void UpdateAllSelected()
        {
            if (Sheets.Count == 0)
            {
                _allSelected = false;
                OnPropertyChanged(nameof(AllSelected));
                OnPropertyChanged(nameof(HasSelectedSheets));
                return;
            }

            bool allChecked = Sheets.All(s => s.IsSelected);
            bool allUnchecked = Sheets.All(s => !s.IsSelected);

            if (allChecked) _allSelected = true;
            else if (allUnchecked) _allSelected = false;
            else _allSelected = null;

            OnPropertyChanged(nameof(AllSelected));
            OnPropertyChanged(nameof(HasSelectedSheets));
        }

        /// <summary>
        /// Closing path for the window. If neither Apply nor Cancel has ended the group, the grid
        /// edits are written and the group is committed, and a failure there rolls the group back.
        /// The group is then disposed, and exceptions from rollback or dispose are swallowed. After
        /// OnCancel the group is no longer Started, so nothing is applied.
        /// </summary>
        public void DisposeTransactionGroup()
        {
            if (_tg != null)
            {
                if (!_isApplied && _tg.GetStatus() == TransactionStatus.Started)
                {
                    // Safety net: if the user closed the window X button or CancelButton wasn't cleanly called, apply our UI edits before committing
                    // so double-closing or accidental escape does not lose their edits.
                    try
                    {
                        ApplyGridEditsToRevit();
                        _tg.Commit();
                        _isApplied = true;
                    }
                    catch
                    {
                        try
                        {
                            _tg.RollBack();
                        }
                        catch { }
                    }
                }

                try
                {
                    _tg.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes every row's pending values to its sheet in one transaction: number, name, title
        /// block, sheet-list flag, issue date, and the scale and template of its placed views.
        /// Every command except Cancel calls it before its own model changes. Number, name, scale
        /// and template assignments are wrapped, so one refused value does not stop the rest.
        /// </summary>
        private void ApplyGridEditsToRevit()
        {            
            using (Transaction t = new Transaction(_doc, "Apply Grid Edits"))
            {
                t.Start();
                // Revit's number before the temporary one, keyed by row. It is used to restore a
                // sheet whose final number is refused.
                var oldNumbers = new Dictionary<SheetItemVm, string>();

                // First pass: change to temp numbers if needed
                foreach (var item in Sheets)
                {
                    ViewSheet sheet = item.Sheet;
                    if (sheet == null) continue;

                    // Two passes let numbers be swapped or shifted. If the rows for sheets 101 and
                    // 102 are edited to 102 and 101, pass one moves both to TEMP- values. Pass two
                    // then assigns 102 and 101 without either meeting the other's current number.
                    if (sheet.SheetNumber != item.SheetNumber)
                    {
                        // for both new and existing sheets, always use temporary names to avoid constraint errors
                        try
                        {
                            oldNumbers[item] = sheet.SheetNumber;
                            // The temporary value is "TEMP-" plus the first eight characters of a
                            // new GUID, so two sheets in one pass are unlikely to collide.
                            sheet.SheetNumber = "TEMP-" + Guid.NewGuid().ToString().Substring(0, 8);
                        }
                        catch { }
                    }
                }

                // Second pass: apply actual changes
                foreach (var item in Sheets)
                {
                    ViewSheet sheet = item.Sheet;
                    if (sheet == null) continue;

                    // Numbers that did not change were not moved in pass one and are skipped here.
                    if (sheet.SheetNumber != item.SheetNumber)
                    {
                        // If this fails, for example because the grid holds a duplicate number,
                        // the sheet gets its old number back and the row shows it again.
                        try { sheet.SheetNumber = item.SheetNumber; }
                        catch
                        {
                            if (oldNumbers.TryGetValue(item, out string oldNumber))
                                try { sheet.SheetNumber = oldNumber; } catch { }
                            item.SheetNumber = sheet.SheetNumber;
                        }
                    }
                    if (sheet.Name != item.SheetName)
                    {
                        try { sheet.Name = item.SheetName; } catch { }
                    }

                    // Handle Titleblock on sheet
                    var titleblockInstance = new FilteredElementCollector(_doc, sheet.Id)
                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .FirstOrDefault();

                    // A chosen type replaces the type of the first title block found, or is placed
                    // at the sheet origin on a sheet without one. When no type is chosen, the
                    // title block found is deleted.
                    if (item.SelectedTitleblock != null)
                    {
                        // An inactive symbol is activated before it is assigned or placed.
                        if (!item.SelectedTitleblock.IsActive)
                        {
                            item.SelectedTitleblock.Activate();
                        }

                        if (titleblockInstance != null)
                        {
                            if (titleblockInstance.Symbol.Id != item.SelectedTitleblock.Id)
                            {
                                titleblockInstance.Symbol = item.SelectedTitleblock;
                            }
                        }
                        else
                        {
                            _doc.Create.NewFamilyInstance(
                                XYZ.Zero,
                                item.SelectedTitleblock,
                                sheet
                            );
                        }
                    }
                    else
                    {
                        if (titleblockInstance != null)
                        {
                            _doc.Delete(titleblockInstance.Id);
                        }
                    }

                    // Appears in Sheet List
                    Parameter sheetListParam = sheet.get_Parameter(BuiltInParameter.SHEET_SCHEDULED);
                    // SHEET_SCHEDULED takes 1 or 0 for the sheet-list flag. The parameter is
                    // skipped when it is missing or read-only.
                    if (sheetListParam != null && !sheetListParam.IsReadOnly)
                    {
                        sheetListParam.Set(item.AppearsInSheetList ? 1 : 0);
                    }

                    // Issued Date
                    Parameter issuedDateParam = sheet.get_Parameter(BuiltInParameter.SHEET_ISSUE_DATE);
                    if (issuedDateParam != null && !issuedDateParam.IsReadOnly)
                    {
                        // A null issue date is written as an empty string.
                        issuedDateParam.Set(item.IssuedDate ?? string.Empty);
                    }

                    // Viewports: Scale and ViewTemplate
                    var viewports = new FilteredElementCollector(_doc, sheet.Id)
                        .OfClass(typeof(Viewport))
                        .Cast<Viewport>()
                        .ToList();

                    int parsedScale = 0;
                    // Scale is applied only when it parses as an integer and is not the translated
                    // "As indicated" text. So "50" sets a scale of 50, while "1:50" and blanks are
                    // left alone. The scale goes to every non-legend view placed on the sheet.
                    bool applyScale = !string.IsNullOrEmpty(item.Scale) && 
                                      item.Scale != TranslationManager.Translate("SheetManager_ScaleAsIndicated", "As indicated") && 
                                      int.TryParse(item.Scale, out parsedScale);

                    // Any valid id held by the row is a pending template, and InvalidElementId
                    // means no change.
                    bool applyTemplate = item.PendingViewTemplateId != ElementId.InvalidElementId;

                    if (applyScale || applyTemplate)
                    {
                        foreach (var vp in viewports)
                        {
                            View v = _doc.GetElement(vp.ViewId) as View;
                            // Legend views are skipped for both scale and template, and a failure
                            // on a single view is ignored.
                            if (v != null && v.ViewType != ViewType.Legend)
                            {
                                if (applyScale)
                                {
                                    try { v.Scale = parsedScale; } catch { }
                                }

                                if (applyTemplate)
                                {
                                    try { v.ViewTemplateId = item.PendingViewTemplateId; } catch { }
                                }
                            }
                        }
                    }
                }

                t.Commit();
            }
        }

        /// <summary>
        /// Same test as HasSelectedSheets.
        /// </summary>
        private bool CanBatchAction(object obj)
        {
            return Sheets.Any(s => s.IsSelected);
        }

        /// <summary>
        /// Deletes the checked sheets in one transaction. The checked rows are copied to a list
        /// first because Sheets changes inside the loop. Each row is removed from the grid and
        /// unsubscribed even if deleting its sheet fails.
        /// </summary>
        private void OnBatchDelete(object obj)
        {
            ApplyGridEditsToRevit();

            var selectedSheets = Sheets.Where(s => s.IsSelected).ToList();
            if (selectedSheets.Count == 0) return;

            using (Transaction t = new Transaction(_doc, "Batch Delete Sheets"))
            {
                t.Start();
                foreach (var item in selectedSheets)
                {
                    // Rows without a valid sheet id are only removed from the grid.
                    if (item.SheetId != null && item.SheetId != ElementId.InvalidElementId)
                    {
                        try { _doc.Delete(item.SheetId); } catch { }
                    }
                    Sheets.Remove(item);
                    item.PropertyChanged -= Item_PropertyChanged;
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Asks for a start value and renumbers the checked rows in grid order. A start that
        /// contains digits counts up in the number, and one without digits counts up its last
        /// letter. Both branches first park each sheet on a TEMP- number and then assign the final
        /// numbers, so a selection can be renumbered onto values it already holds.
        /// </summary>
        private void OnBatchReNumber(object obj)
        {
            ApplyGridEditsToRevit();

            var inputVm = new InputVm(
                TranslationManager.Translate("SheetManager_PromptReNumberTitle", "Auto Re-Number from"),
                TranslationManager.Translate("SheetManager_PromptReNumberText", "Enter initial sheet number (e.g. A-01):"),
                "");

            var inputWindow = new InputWindow(inputVm)
            {
                Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
            };
            inputWindow.ShowDialog();

            // A cancelled or empty prompt does nothing, and the text is trimmed before use.
            if (inputVm.DialogResult && !string.IsNullOrEmpty(inputVm.InputText))
            {
                string startNum = inputVm.InputText.Trim();
                var selectedSheets = Sheets.Where(s => s.IsSelected).ToList();
                if (selectedSheets.Count == 0) return;

                // All digits in the input are joined, and their count sets the padding. All other
                // characters form the prefix. "A-01" with three rows checked gives prefix "A-",
                // start 1 and padding 2, so the numbers are "A-01", "A-02" and "A-03".
                string numericPart = new string(startNum.Where(char.IsNumber).ToArray());
                int padding = numericPart.Length;
                if (padding > 0)
                {
                    // When the digits exceed the int range, nothing is renumbered and no message
                    // is shown.
                    if (int.TryParse(numericPart, out int initialVal))
                    {
                        string prefix = new string(startNum.Where(c => c < '0' || c > '9').ToArray());
                        using (Transaction t = new Transaction(_doc, "Batch Re-Number Sheets"))
                        {
                            t.Start();
                            var renumberList = new List<(SheetItemVm item, string newNum)>();

                            for (int i = 0; i < selectedSheets.Count; i++)
                            {
                                int newVal = initialVal + i;
                                string formatted = newVal.ToString().PadLeft(padding, '0');
                                string finalStr = prefix + formatted;

                                renumberList.Add((selectedSheets[i], finalStr));

                                // Move to temporary to avoid conflicts
                                ViewSheet sheet = selectedSheets[i].Sheet;
                                // Sheets that already carry their final number are not moved to a
                                // temporary one.
                                if (sheet != null && sheet.SheetNumber != finalStr)
                                {
                                    try { sheet.SheetNumber = "TEMP-" + Guid.NewGuid().ToString().Substring(0, 8); } catch { }
                                }
                            }

                            foreach (var renumber in renumberList)
                            {
                                // When the Revit assignment fails, for example because the number
                                // is used by a sheet outside the selection, the sheet gets its old
                                // number back and the row shows what the sheet holds.
                                ViewSheet sheet = renumber.item.Sheet;
                                if (sheet != null)
                                {
                                    try { sheet.SheetNumber = renumber.newNum; }
                                    catch { try { sheet.SheetNumber = renumber.item.SheetNumber; } catch { } }
                                }
                                // The row takes the number the sheet ends up with, and a row
                                // without a sheet shows the computed number.
                                renumber.item.SheetNumber = sheet?.SheetNumber ?? renumber.newNum;
                            }
                            t.Commit();
                        }
                    }
                }
                else
                {
                    // No numeric part: the sheet number is likely a letter, so increment the letter.
                    // Filter out illegal chars to determine the true last character:
                    string filteredStr = Regex.Replace(startNum, "[]\\:{}|;<>?`~[]+", string.Empty);

                    if (string.IsNullOrEmpty(filteredStr))
                    {
                        MessageBox.Show(TranslationManager.Translate("SheetManager_MsgCannotRename", "Cannot rename the sheets, please check your setting again."));
                        return;
                    }

                    char lastLetter = filteredStr.LastOrDefault();
                    // The prefix is the raw input minus its last character, while the letter comes
                    // from the filtered string. For example, "A" over three rows gives "A", "B",
                    // "C". Past 'Z' the letters roll over, so "Z" is followed by "AA".
                    string prefix = startNum.Remove(startNum.Length - 1);

                    using (Transaction t = new Transaction(_doc, "Batch Re-Number Sheets"))
                    {
                        t.Start();
                        var renumberList = new List<(SheetItemVm item, string newNum)>();

                        for (int i = 0; i < selectedSheets.Count; i++)
                        {
                            // Each row's suffix is the last letter advanced by the row's position
                            // through IncrementSingleValue. "EX-A" over three rows gives "EX-A",
                            // "EX-B" and "EX-C".
                            string nextLetter = prefix + IncrementSingleValue(lastLetter.ToString(), i);
                            renumberList.Add((selectedSheets[i], nextLetter));

                            // Move to temporary to avoid conflicts
                            ViewSheet sheet = selectedSheets[i].Sheet;
                            if (sheet != null && sheet.SheetNumber != nextLetter)
                            {
                                try { sheet.SheetNumber = "TEMP-" + Guid.NewGuid().ToString().Substring(0, 8); } catch { }
                            }
                        }

                        foreach (var renumber in renumberList)
                        {
                            ViewSheet sheet = renumber.item.Sheet;
                            if (sheet != null)
                            {
                                try { sheet.SheetNumber = renumber.newNum; }
                                catch { try { sheet.SheetNumber = renumber.item.SheetNumber; } catch { } }
                            }
                            renumber.item.SheetNumber = sheet?.SheetNumber ?? renumber.newNum;
                        }
                        t.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Renames the checked sheets after the views placed on them, as chosen in the options
        /// dialog. The name is either every placed name joined by the separator, or one name picked
        /// by priority. Names come from the row's current view, legend and schedule ids, and a
        /// sheet with no usable name keeps its name.
        /// </summary>
        private void OnBatchAutoRename(object obj)
        {
            ApplyGridEditsToRevit();

            var selectedSheets = Sheets.Where(s => s.IsSelected).ToList();
            if (selectedSheets.Count == 0) return;

            var optionsVm = new AutoRenameOptionsVm();
            var optionsWindow = new AutoRenameOptionsWindow(optionsVm)
            {
                Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
            };
            optionsWindow.ShowDialog();

            if (!optionsVm.DialogResult) return;

            using (Transaction t = new Transaction(_doc, "Batch Auto Rename Sheets"))
            {
                t.Start();
                try
                {
                    // The flag stops Item_PropertyChanged from copying each new SheetName onto the
                    // other checked rows, which would leave every row showing the last computed
                    // name.
                    _isPropagatingChange = true;

                    string separatorStr = optionsVm.Separator ?? string.Empty;

                    foreach (var item in selectedSheets)
                    {
                        string targetName = null;

                        // The join order is views, then legends, then schedules. Ids whose element
                        // is gone or has no name are dropped. With separator " - " and views named
                        // "Level 1" and "Level 2", the result is, for example, "Level 1 - Level
                        // 2".
                        if (optionsVm.IsJoinAllViews)
                        {
                            var allViewIds = new List<ElementId>();
                            allViewIds.AddRange(item.CurrentViewIds);
                            allViewIds.AddRange(item.CurrentLegendIds);
                            allViewIds.AddRange(item.CurrentScheduleIds);

                            if (allViewIds.Count > 0)
                            {
                                var names = allViewIds.Select(id => _doc.GetElement(id)?.Name)
                                                      .Where(name => !string.IsNullOrEmpty(name))
                                                      .ToList();
                                if (names.Count > 0)
                                {
                                    targetName = string.Join(separatorStr, names);
                                }
                            }
                        }
                        else if (optionsVm.IsSinglePriorityView)
                        {
                            var views = item.CurrentViewIds.Select(id => _doc.GetElement(id) as View).Where(v => v != null).ToList();
                            // Floor, ceiling, engineering and area plans win. Otherwise the first
                            // view is used, then the first legend, then the first schedule.
                            var priorityView = views.FirstOrDefault(v => v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.EngineeringPlan || v.ViewType == ViewType.AreaPlan);
                            
                            if (priorityView != null)
                            {
                                targetName = priorityView.Name;
                            }
                            else if (views.Count > 0)
                            {
                                targetName = views[0].Name;
                            }
                            else if (item.CurrentLegendIds.Count > 0)
                            {
                                var legend = _doc.GetElement(item.CurrentLegendIds.First());
                                targetName = legend?.Name;
                            }
                            else if (item.CurrentScheduleIds.Count > 0)
                            {
                                var schedule = _doc.GetElement(item.CurrentScheduleIds.First());
                                targetName = schedule?.Name;
                            }
                        }

                        if (!string.IsNullOrEmpty(targetName))
                        {
                            item.SheetName = targetName;
                            ViewSheet sheet = item.Sheet;
                            if (sheet != null)
                            {
                                try { sheet.Name = targetName; } catch { }
                            }
                        }
                    }
                }
                finally
                {
                    _isPropagatingChange = false;
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Numbers and names every section viewport on the checked sheets in one running sequence.
        /// Sheets are taken in AlphanumericComparer order of their numbers, not in grid order.
        /// Sections on a sheet go from top to bottom, then left to right. The n-th section gets the
        /// detail number GetNextDetailNumber(start, n) and the view name SectionName, a space and
        /// that number.
        /// </summary>
        private void OnBatchRenameSections(object obj)
        {
            ApplyGridEditsToRevit();

            var sectionVm = new SectionRenameVm();
            var sectionWindow = new SectionRenameWindow(sectionVm)
            {
                Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
            };
            sectionWindow.ShowDialog();

            if (!sectionVm.DialogResult) return;

            // Gather sheets in the ordered visual sequence
            var orderedSheets = Sheets
                .Where(s => s.IsSelected)
                .OrderBy(s => s.SheetNumber ?? string.Empty, new AlphanumericComparer())
                .ToList();

            // The index runs across sheets, so numbering continues from one sheet to the next. Two
            // sections on the first sheet and one on the second, with start "1", give 1, 2 and 3.
            int globalIndex = 0;

            // Collection of viewports and computed naming state
            var renameList = new List<(Viewport viewport, View view, string newViewName, string newDetailNum)>();

            foreach (var item in orderedSheets)
            {
                if (item.SheetId == null || item.SheetId == ElementId.InvalidElementId) continue;

                var viewports = new FilteredElementCollector(_doc, item.SheetId)
                    .OfClass(typeof(Viewport))
                    .Cast<Viewport>()
                    .ToList();

                var sectionViewports = new List<(Viewport Viewport, View View)>();

                foreach (var vp in viewports)
                {
                    View v = _doc.GetElement(vp.ViewId) as View;
                    // Only Section views are renamed, and all other viewports keep their numbers.
                    if (v == null || v.ViewType != ViewType.Section)
                        continue;

                    sectionViewports.Add((vp, v));
                }

                // Order placement on sheet top to bottom, then left to right
                // Y is rounded to 2 decimals so viewports at nearly the same height count as one row
                var orderedOnSheet = sectionViewports
                    .OrderByDescending(x => Math.Round(x.Viewport.GetBoxCenter().Y, 2)) // Top to bottom
                    .ThenBy(x => x.Viewport.GetBoxCenter().X)                          // Left to right
                    .ToList();

                foreach (var sec in orderedOnSheet)
                {
                    // With section name "Section" and start "A", the views become "Section A",
                    // "Section B", and so on.
                    string detailNum = GetNextDetailNumber(sectionVm.StartDetailNumber, globalIndex);
                    string viewName = sectionVm.SectionName + " " + detailNum;

                    renameList.Add((
                        sec.Viewport, 
                        sec.View, 
                        viewName, 
                        detailNum
                    ));

                    globalIndex++;
                }
            }

            // Nothing is written when the checked sheets hold no sections.
            if (renameList.Count == 0)
            {
                MessageBox.Show(TranslationManager.Translate("SheetManager_MsgNoSections", "No Section Views in your selected sheets"));
                return;
            }

            using (Transaction t = new Transaction(_doc, "Rename Sections"))
            {
                t.Start();
                // Old detail numbers, put back where a new one is refused.
                var oldDetailNums = renameList.ToDictionary(e => e.viewport, e => e.viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString());

                // Step 1: To resolve "Must be unique" overlap constraints,
                // rename ALL target detail numbers to temporary values within the single transaction.
                foreach (var entry in renameList)
                {
                    try
                    {
                        // A viewport without the detail-number parameter is passed over by the
                        // null-conditional call.
                        entry.viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.Set(
                            "TEMP-" + Guid.NewGuid().ToString().Substring(0, 8)
                        );
                    }
                    catch { }
                }

                // Step 2: Finally, apply proper sorted values in the same Revit transaction
                foreach (var entry in renameList)
                {
                    try
                    {
                        entry.viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.Set(entry.newDetailNum);
                    }
                    catch
                    {
                        // The number is used by another viewport on the sheet: the old one returns.
                        try { entry.viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.Set(oldDetailNums[entry.viewport]); } catch { }
                    }

                    try
                    {
                        // The view name is set after the detail number. A refused name, such as
                        // one already used by another view, is ignored.
                        entry.view.Name = entry.newViewName;
                    }
                    catch { }
                }

                t.Commit();
            }
        }

        /// <summary>
        /// Copies viewport and schedule positions from one sheet to others that hold the same count
        /// of items. Each checked sheet's items are sorted into three buckets: non-legend
        /// viewports, legend viewports and schedules other than "&lt;Revision Schedule&gt;". Within
        /// each bucket, sheets with equal counts form a group, and the first sheet in grid order is
        /// its source. After the preview, each target sheet is moved in its own SubTransaction
        /// inside one outer transaction.
        /// </summary>
        private void OnBatchAlignViews(object obj)
        {
            try
            {
                ApplyGridEditsToRevit();

                var selectedSheets = Sheets.Where(s => s.IsSelected).ToList();
                if (selectedSheets.Count == 0) return;

                // Group sheets by alignment category
                var sheetInfos = new List<SheetAlignmentInfo>();

                foreach (var item in selectedSheets)
                {
                    var sheet = item.Sheet;
                    if (sheet == null) continue;

                    var info = new SheetAlignmentInfo { Sheet = sheet };

                    // Get placed viewports
                    var viewports = new FilteredElementCollector(_doc, sheet.Id)
                        .OfClass(typeof(Viewport))
                        .Cast<Viewport>()
                        .ToList();

                    foreach (var vp in viewports)
                    {
                        var view = _doc.GetElement(vp.ViewId) as View;
                        if (view != null)
                        {
                            if (view.ViewType == ViewType.Legend)
                            {
                                info.LegendViewports.Add(vp);
                            }
                            else
                            {
                                info.NormalViewports.Add(vp);
                            }
                        }
                    }

                    // Get placed schedule instances
                    var scheduleInstances = new FilteredElementCollector(_doc, sheet.Id)
                        .OfClass(typeof(ScheduleSheetInstance))
                        .Cast<ScheduleSheetInstance>()
                        .ToList();

                    foreach (var si in scheduleInstances)
                    {
                        var schedView = _doc.GetElement(si.ScheduleId) as ViewSchedule;
                        if (schedView != null && schedView.Name != "<Revision Schedule>")
                        {
                            info.Schedules.Add(si);
                        }
                    }

                    sheetInfos.Add(info);
                }

                // Group sheets by item count
                var normalGroups = sheetInfos.Where(info => info.NormalViewports.Count > 0)
                                             .GroupBy(info => info.NormalViewports.Count)
                                             .ToList();

                // Grouping is done separately for each kind, so one sheet can be a source for one
                // kind and a target for another.
                var legendGroups = sheetInfos.Where(info => info.LegendViewports.Count > 0)
                                             .GroupBy(info => info.LegendViewports.Count)
                                             .ToList();

                var scheduleGroups = sheetInfos.Where(info => info.Schedules.Count > 0)
                                               .GroupBy(info => info.Schedules.Count)
                                               .ToList();

                // Build UI preview groups
                var uiGroups = new List<AlignViewsGroupVm>();

                // Normal group
                foreach (var gNormal in normalGroups)
                {
                    var first = gNormal.First();
                    var rest = gNormal.Skip(1).ToList();
                    // A count held by only one sheet has no target and gives no group. Checked
                    // sheets with 2, 2 and 3 non-legend viewports give one group of two sheets,
                    // with the first as source.
                    if (rest.Count == 0) continue;

                    var normalGroupVm = new AlignViewsGroupVm
                    {
                        GroupType = AlignViewsGroupType.Normal,
                        GroupTitle = string.Format(TranslationManager.Translate("AlignViewsPreview_NormalGroup", "Normal Views Alignment ({0} view(s)/sheet)"), first.NormalViewports.Count),
                        SourceSheetNumber = first.Sheet.SheetNumber,
                        SourceSheetName = first.Sheet.Name,
                        SourceTag = first
                    };

                    foreach (var other in rest)
                    {
                        normalGroupVm.TargetSheets.Add(
                            normalGroupVm.CreateTargetSheetVm(other.Sheet.SheetNumber, other.Sheet.Name, other)
                        );
                    }
                    uiGroups.Add(normalGroupVm);
                }

                // Legend group
                foreach (var gLegend in legendGroups)
                {
                    var first = gLegend.First();
                    var rest = gLegend.Skip(1).ToList();
                    if (rest.Count == 0) continue;

                    var legendGroupVm = new AlignViewsGroupVm
                    {
                        GroupType = AlignViewsGroupType.Legend,
                        GroupTitle = string.Format(TranslationManager.Translate("AlignViewsPreview_LegendGroup", "Legends Alignment ({0} legend(s)/sheet)"), first.LegendViewports.Count),
                        SourceSheetNumber = first.Sheet.SheetNumber,
                        SourceSheetName = first.Sheet.Name,
                        SourceTag = first
                    };

                    foreach (var other in rest)
                    {
                        legendGroupVm.TargetSheets.Add(
                            legendGroupVm.CreateTargetSheetVm(other.Sheet.SheetNumber, other.Sheet.Name, other)
                        );
                    }
                    uiGroups.Add(legendGroupVm);
                }

                // Schedule group
                foreach (var gSched in scheduleGroups)
                {
                    var first = gSched.First();
                    var rest = gSched.Skip(1).ToList();
                    if (rest.Count == 0) continue;

                    var scheduleGroupVm = new AlignViewsGroupVm
                    {
                        GroupType = AlignViewsGroupType.Schedule,
                        GroupTitle = string.Format(TranslationManager.Translate("AlignViewsPreview_ScheduleGroup", "Schedules Alignment ({0} schedule(s)/sheet)"), first.Schedules.Count),
                        SourceSheetNumber = first.Sheet.SheetNumber,
                        SourceSheetName = first.Sheet.Name,
                        SourceTag = first
                    };

                    foreach (var other in rest)
                    {
                        scheduleGroupVm.TargetSheets.Add(
                            scheduleGroupVm.CreateTargetSheetVm(other.Sheet.SheetNumber, other.Sheet.Name, other)
                        );
                    }
                    uiGroups.Add(scheduleGroupVm);
                }

                // Shown when no group has a target, for example when only one sheet is checked or
                // all counts differ.
                if (uiGroups.Count == 0 || !uiGroups.Any(g => g.TargetCount > 0))
                {
                    MessageBox.Show(TranslationManager.Translate("SheetManager_MsgNoOtherViewsToSync", "No other placed views to synchronize."));
                    return;
                }

                // Show preview dialog
                var previewVm = new AlignViewsPreviewVm(uiGroups);
                var previewWindow = new AlignViewsPreviewWindow(previewVm)
                {
                    Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
                };
                previewWindow.ShowDialog();

                if (!previewVm.DialogResult)
                    return;

                // Align items
                using (Transaction t = new Transaction(_doc, "Auto Align Views"))
                {
                    t.Start();

                    // Groups are read back from the preview, and the targets are whatever each
                    // group's TargetSheets holds after the dialog.
                    foreach (var uiGroup in previewVm.Groups)
                    {
                        if (!(uiGroup.SourceTag is SheetAlignmentInfo sourceInfo))
                            continue;

                        var selectedTargets = uiGroup.TargetSheets
                            .Select(tgt => tgt.Tag as SheetAlignmentInfo)
                            .Where(info => info != null)
                            .ToList();

                        if (selectedTargets.Count == 0)
                            continue;

                        if (uiGroup.GroupType == AlignViewsGroupType.Normal)
                        {
                            // Normal viewports are paired by their detail numbers in sorted order:
                            // the source's lowest moves the target's lowest, and so on. The
                            // numbers sort as text, so "10" comes before "2".
                            var orderedNorm = sourceInfo.NormalViewports.OrderBy(vp => vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "").ToList();
                            foreach (var otherSheet in selectedTargets)
                            {
                                // Each target sheet gets its own SubTransaction, so an exception
                                // while handling one sheet rolls back only that sheet's moves.
                                using (SubTransaction subT = new SubTransaction(_doc))
                                {
                                    try
                                    {
                                        subT.Start();
                                        var orderedOther = otherSheet.NormalViewports.OrderBy(vp => vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "").ToList();
                                        for (int i = 0; i < Math.Min(orderedNorm.Count, orderedOther.Count); i++)
                                        {
                                            try
                                            {
                                                // The target viewport is moved so that its box
                                                // centre matches the source viewport's centre in
                                                // sheet coordinates.
                                                orderedOther[i].SetBoxCenter(orderedNorm[i].GetBoxCenter());
                                            }
                                            catch { }
                                        }
                                        subT.Commit();
                                    }
                                    catch
                                    {
                                        if (subT.GetStatus() == TransactionStatus.Started) subT.RollBack();
                                    }
                                }
                            }
                        }
                        else if (uiGroup.GroupType == AlignViewsGroupType.Legend)
                        {
                            // Legends are paired first by identical legend view, since one legend
                            // can be placed on several sheets, and the rest by list position. If
                            // the source holds L1 and L2 and the target holds L2 and L3, L2 pairs
                            // with L2 and then L1 with L3.
                            var orderedLegends = sourceInfo.LegendViewports.ToList();
                            foreach (var otherSheet in selectedTargets)
                            {
                                using (SubTransaction subT = new SubTransaction(_doc))
                                {
                                    try
                                    {
                                        subT.Start();
                                        var legendsOther = otherSheet.LegendViewports.ToList();
                                        var matchedOther = new HashSet<ElementId>();
                                        var refToOtherMap = new Dictionary<Viewport, Viewport>();

                                        // 1. Match items strictly belonging to the same legend view
                                        foreach (var refVp in orderedLegends)
                                        {
                                            var matchedVp = legendsOther.FirstOrDefault(vp => vp.ViewId == refVp.ViewId);
                                            if (matchedVp != null)
                                            {
                                                refToOtherMap[refVp] = matchedVp;
                                                matchedOther.Add(matchedVp.Id);
                                            }
                                        }

                                        // 2. Match remainders by their order on the sheet
                                        var remainingRef = orderedLegends.Where(vp => !refToOtherMap.ContainsKey(vp)).ToList();
                                        var remainingOther = legendsOther.Where(vp => !matchedOther.Contains(vp.Id)).ToList();

                                        for (int i = 0; i < Math.Min(remainingRef.Count, remainingOther.Count); i++)
                                        {
                                            refToOtherMap[remainingRef[i]] = remainingOther[i];
                                        }

                                        foreach (var pair in refToOtherMap)
                                        {
                                            try
                                            {
                                                pair.Value.SetBoxCenter(pair.Key.GetBoxCenter());
                                            }
                                            catch { }
                                        }

                                        subT.Commit();
                                    }
                                    catch
                                    {
                                        if (subT.GetStatus() == TransactionStatus.Started) subT.RollBack();
                                    }
                                }
                            }
                        }
                        else if (uiGroup.GroupType == AlignViewsGroupType.Schedule)
                        {
                            // Schedules use the same two steps, pairing by schedule id and then by
                            // list position, and move by setting the instance's Point.
                            var orderedSched = sourceInfo.Schedules.ToList();
                            foreach (var otherSheet in selectedTargets)
                            {
                                using (SubTransaction subT = new SubTransaction(_doc))
                                {
                                    try
                                    {
                                        subT.Start();
                                        var schedsOther = otherSheet.Schedules.ToList();
                                        var matchedOtherSched = new HashSet<ElementId>();
                                        var refToOtherSchedMap = new Dictionary<ScheduleSheetInstance, ScheduleSheetInstance>();

                                        // 1. Match strictly belonging to same schedule view
                                        foreach (var refSched in orderedSched)
                                        {
                                            var matchedSched = schedsOther.FirstOrDefault(s => s.ScheduleId == refSched.ScheduleId);
                                            if (matchedSched != null)
                                            {
                                                refToOtherSchedMap[refSched] = matchedSched;
                                                matchedOtherSched.Add(matchedSched.Id);
                                            }
                                        }

                                        // 2. Match remainders by their order on the sheet
                                        var remainingRef = orderedSched.Where(s => !refToOtherSchedMap.ContainsKey(s)).ToList();
                                        var remainingOther = schedsOther.Where(s => !matchedOtherSched.Contains(s.Id)).ToList();

                                        for (int i = 0; i < Math.Min(remainingRef.Count, remainingOther.Count); i++)
                                        {
                                            refToOtherSchedMap[remainingRef[i]] = remainingOther[i];
                                        }

                                        foreach (var pair in refToOtherSchedMap)
                                        {
                                            try
                                            {
                                                pair.Value.Point = pair.Key.Point;
                                            }
                                            catch { }
                                        }

                                        subT.Commit();
                                    }
                                    catch
                                    {
                                        if (subT.GetStatus() == TransactionStatus.Started) subT.RollBack();
                                    }
                                }
                            }
                        }
                    }

                    // The outer transaction is committed even when some sheets failed, since their
                    // SubTransactions were rolled back one by one.
                    if (t.GetStatus() == TransactionStatus.Started)
                    {
                        t.Commit();
                        MessageBox.Show(TranslationManager.Translate("SheetManager_MsgAlignDone", "Views, Legends, and Schedules aligned successfully."));
                    }
                }
            }
            catch (Exception ex)
            {
                // An error outside the per-sheet blocks ends the command with a message, and the
                // open transaction is disposed without a commit.
                MessageBox.Show(ex.Message, "Align Views Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies crop extents, crop shape, crop-box visibility and viewport title position from
        /// one placed view to others of the same view type. Views are taken from the checked sheets
        /// in grid order and, on each sheet, by detail number. The first view of each type is the
        /// source. After the preview, each target is edited in its own SubTransaction, and the
        /// number of committed targets is reported.
        /// </summary>
        private void OnBatchSyncCropRegion(object obj)
        {
            try
            {
                ApplyGridEditsToRevit();

                var selectedSheets = Sheets.Where(s => s.IsSelected).ToList();
                if (selectedSheets.Count == 0) return;

                // Collect placed views on all selected sheets
                var placedViews = new List<View>();
                foreach (var item in selectedSheets)
                {
                    if (item.Sheet == null) continue;

                    var viewports = new FilteredElementCollector(_doc, item.Sheet.Id)
                        .OfClass(typeof(Viewport))
                        .Cast<Viewport>()
                        .OrderBy(vp => vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "")
                        .ToList();

                    foreach (var vp in viewports)
                    {
                        var view = _doc.GetElement(vp.ViewId) as View;
                        // Legends, schedules, sheet views and templates are excluded, and a view
                        // is listed only once even if it is found again.
                        if (view != null && view.ViewType != ViewType.Legend && view.ViewType != ViewType.Schedule && view.ViewType != ViewType.DrawingSheet && !view.IsTemplate)
                        {
                            if (!placedViews.Any(v => v.Id == view.Id))
                            {
                                placedViews.Add(view);
                            }
                        }
                    }
                }

                if (placedViews.Count == 0)
                {
                    MessageBox.Show(TranslationManager.Translate("SheetManager_MsgNoViewOnFirstSheet", "No placed view found on the selected sheets."));
                    return;
                }

                // Group placed views by view type to let the user pick which view is the source/reference
                var viewGroups = placedViews.GroupBy(v => v.ViewType).ToList();
                var uiGroups = new List<SyncCropGroupVm>();

                foreach (var vGroup in viewGroups)
                {
                    // Floor plans P1, P2 and P3 collected in that order make P1 the source and P2
                    // and P3 its targets. A view type with a single view forms no group.
                    var sourceView = vGroup.First();
                    var targetViews = vGroup.Skip(1).ToList();

                    if (targetViews.Count == 0) continue;

                    // Find placement location of source view to get sheet info
                    var sourceViewport = new FilteredElementCollector(_doc)
                        .OfClass(typeof(Viewport))
                        .Cast<Viewport>()
                        .FirstOrDefault(vp => vp.ViewId == sourceView.Id);

                    // The sheet is found by scanning all viewports in the model for one that shows
                    // this view. The sheet fields stay null when none is found.
                    var sourceSheet = sourceViewport != null ? _doc.GetElement(sourceViewport.SheetId) as ViewSheet : null;

                    var group = new SyncCropGroupVm
                    {
                        ViewTypeName = sourceView.ViewType.ToString(),
                        SourceSheetNumber = sourceSheet?.SheetNumber,
                        SourceSheetName = sourceSheet?.Name,
                        SourceViewName = sourceView.Name,
                        SourceTag = sourceView
                    };

                    foreach (var targetView in targetViews)
                    {
                        // Find placement location of target view
                        var targetViewport = new FilteredElementCollector(_doc)
                            .OfClass(typeof(Viewport))
                            .Cast<Viewport>()
                            .FirstOrDefault(vp => vp.ViewId == targetView.Id);

                        var targetSheet = targetViewport != null ? _doc.GetElement(targetViewport.SheetId) as ViewSheet : null;

                        group.TargetViews.Add(
                            group.CreateTargetViewVm(targetSheet?.SheetNumber, targetSheet?.Name, targetView.Name, targetView)
                        );
                    }

                    uiGroups.Add(group);
                }

                if (uiGroups.Count == 0 || !uiGroups.Any(g => g.TargetCount > 0))
                {
                    MessageBox.Show(TranslationManager.Translate("SheetManager_MsgNoOtherViewsToSync", "No other placed views to synchronize."));
                    return;
                }

                // Show preview dialog
                var previewVm = new SyncCropPreviewVm(uiGroups);
                var previewWindow = new SyncCropPreviewWindow(previewVm)
                {
                    Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
                };
                previewWindow.ShowDialog();

                if (!previewVm.DialogResult)
                    return;

                // Apply crop box transformations
                using (Transaction t = new Transaction(_doc, "Sync Crop Region Views"))
                {
                    t.Start();

                    int syncedCount = 0;
                    foreach (var uiGroup in previewVm.Groups)
                    {
                        if (!(uiGroup.SourceTag is View sourceView)) continue;
                        var checkedTargets = uiGroup.TargetViews.Select(tg => tg.Tag as View).Where(v => v != null).ToList();
                        if (checkedTargets.Count == 0) continue;

                        var sourceVCRM = sourceView.GetCropRegionShapeManager();
                        var sourceCropBox = sourceView.CropBox;
                        // Groups whose source has no crop box, or cannot take a crop shape, are
                        // skipped.
                        if (sourceCropBox == null || !sourceVCRM.CanHaveShape) continue;

                        // Retrieve source crop shape curves if irregular
                        IList<CurveLoop> sourceCropShape = null;
                        try
                        {
                            // If the read fails the shape stays null, and only the rectangular
                            // bounds are copied.
                            sourceCropShape = sourceVCRM.GetCropShape();
                        }
                        catch { }

                        // Retrieve source viewport title position parameter
                        // Viewports belong to the sheet, so they are found by the view they show.
                        var sourceViewports = new FilteredElementCollector(_doc)
                            .OfClass(typeof(Viewport))
                            .Cast<Viewport>()
                            .Where(vp => vp.ViewId == sourceView.Id);

                        // The source title position is taken from the first viewport found that
                        // shows the source view.
                        var sourceViewport = sourceViewports.FirstOrDefault();
                        var titleParam = sourceViewport?.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_LABELLINE_POSITION);
                        // The title position is read as an element id, and InvalidElementId means
                        // it is not copied.
                        ElementId sourceTitlePos = (titleParam != null && titleParam.HasValue) ? titleParam.AsElementId() : ElementId.InvalidElementId;

                        foreach (var targetView in checkedTargets)
                        {
                            using (SubTransaction subT = new SubTransaction(_doc))
                            {
                                try
                                {
                                    subT.Start();

                                    var targetVCRM = targetView.GetCropRegionShapeManager();
                                    // Views that cannot carry a crop shape are skipped and not
                                    // counted.
                                    if (!targetVCRM.CanHaveShape)
                                    {
                                        subT.RollBack();
                                        continue;
                                    }

                                    // The target's view template is detached during the edit and
                                    // reattached after Regenerate. Its id is kept here so it can
                                    // be restored.
                                    var targetViewTemplateId = targetView.ViewTemplateId;
                                    bool hasTemplate = (targetViewTemplateId != ElementId.InvalidElementId);
                                    if (hasTemplate)
                                    {
                                        try { targetView.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                                    }

                                    // Turn on CropBoxActive so GetCropShape() is not empty
                                    targetView.CropBoxActive = true;
                                    targetView.CropBoxVisible = sourceView.CropBoxVisible;

                                    // Copy non-rotational bounds (Min/Max) from source to target, keeping target Z intact
                                    var targetCropBox = targetView.CropBox;
                                    if (targetCropBox != null)
                                    {
                                        // Min and max X and Y come from the source box, while Z
                                        // and the transform stay the target's. A source box from
                                        // (-20, -10) to (20, 10) gives the target the same extents
                                        // in its own crop coordinates, and its depth is unchanged.
                                        var newBox = new BoundingBoxXYZ
                                        {
                                            Transform = targetCropBox.Transform,
                                            Min = new XYZ(sourceCropBox.Min.X, sourceCropBox.Min.Y, targetCropBox.Min.Z),
                                            Max = new XYZ(sourceCropBox.Max.X, sourceCropBox.Max.Y, targetCropBox.Max.Z)
                                        };
                                        targetView.CropBox = newBox;
                                    }

                                    // Copy irregular/arbitrary crop shape (polygons/curvings) if applicable
                                    if (sourceCropShape != null && sourceCropShape.Count > 0)
                                    {
                                        // Calculate shape transformation relative to crop boxes
                                        var sourceBoxT = sourceView.CropBox.Transform;
                                        var targetBoxT = targetView.CropBox.Transform;
                                        // targetBoxT times the inverse of sourceBoxT maps a point
                                        // placed relative to the source crop box to the same
                                        // relative place in the target crop box. The shape
                                        // therefore follows even when the two views are positioned
                                        // differently.
                                        var shapeToShapeT = targetBoxT * sourceBoxT.Inverse;

                                        foreach (var cl in sourceCropShape)
                                        {
                                            var transformedCl = new CurveLoop();
                                            foreach (var curve in cl)
                                            {
                                                transformedCl.Append(curve.CreateTransformed(shapeToShapeT));
                                            }
                                            try
                                            {
                                                // SetCropShape is called once for each source loop,
                                                // and a loop the target refuses is skipped.
                                                targetVCRM.SetCropShape(transformedCl);
                                            }
                                            catch { }
                                        }
                                    }

                                    // Regenerate document before restoring template/title positions to stabilize geometry viewports shapes
                                    _doc.Regenerate();

                                    if (hasTemplate)
                                    {
                                        try { targetView.ViewTemplateId = targetViewTemplateId; } catch { }
                                    }

                                    // Restore viewport title position
                                    if (sourceTitlePos != ElementId.InvalidElementId)
                                    {
                                        var targetViewports = new FilteredElementCollector(_doc)
                                            .OfClass(typeof(Viewport))
                                            .Cast<Viewport>()
                                            .Where(vp => vp.ViewId == targetView.Id);

                                        foreach (var targetViewport in targetViewports)
                                        {
                                            var p = targetViewport.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_LABELLINE_POSITION);
                                            if (p != null && !p.IsReadOnly)
                                            {
                                                try { p.Set(sourceTitlePos); } catch { }
                                            }
                                        }
                                    }

                                    subT.Commit();
                                    // A target is counted only after its SubTransaction commits,
                                    // so skipped and failed targets are not in the message.
                                    syncedCount++;
                                }
                                catch (Exception)
                                {
                                    if (subT.GetStatus() == TransactionStatus.Started)
                                    {
                                        subT.RollBack();
                                    }
                                }
                            }
                        }
                    }

                    if (t.GetStatus() == TransactionStatus.Started)
                    {
                        t.Commit();
                    }

                    if (syncedCount > 0)
                    {
                        MessageBox.Show(string.Format(TranslationManager.Translate("SheetManager_MsgSyncCropDone", "Crop regions synchronized for {0} view(s)."), syncedCount));
                    }
                    else
                    {
                        MessageBox.Show(TranslationManager.Translate("SheetManager_MsgNoOtherViewsToSync", "No other placed views to synchronize."));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Sync Crop Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the index-th value of a series that starts at start, where index 0 is start
        /// itself. An empty start counts 0, 1, 2. A pair such as "A-A", whose two sides are equal
        /// ignoring case, advances on both sides, so index 1 gives "B-B". Other values go to
        /// IncrementSingleValue as a whole.
        /// </summary>
        private string GetNextDetailNumber(string start, int index)
        {
            if (string.IsNullOrEmpty(start)) return index.ToString();
            if (index == 0) return start;

            // Split a paired value by its separator, e.g. (0-01), (A, 01A)
            var match = Regex.Match(start, @"^([A-Za-z0-9]+)(\s*[^A-Za-z0-9\s]+\s*|\s+)([A-Za-z0-9]+)$");
            if (match.Success)
            {
                string firstVal = match.Groups[1].Value;
                string sep = match.Groups[2].Value;
                string secondVal = match.Groups[3].Value;

                // When the sides differ, as in "1-01", the whole string goes to
                // IncrementSingleValue, and index 1 gives "1-02" through the last-character rule.
                if (firstVal.Equals(secondVal, StringComparison.OrdinalIgnoreCase))
                {
                    string incrementedFirst = IncrementSingleValue(firstVal, index);
                    return incrementedFirst + sep + incrementedFirst;
                }
            }

            // Single value (increment single string/number e.g "A" -> "B", "01" -> "02")
            return IncrementSingleValue(start, index);
        }

        /// <summary>
        /// Advances val by index steps, trying each rule in turn. All-digit values add to the
        /// number and keep its width, and all-letter values count in letters. Values with one
        /// contiguous digit run add to that run and keep the text around it. Anything else shifts
        /// its last character. Index 0 or an empty input returns val unchanged.
        /// </summary>
        private string IncrementSingleValue(string val, int index)
        {
            if (string.IsNullOrEmpty(val) || index == 0) return val;

            // Pure numeric numbers (supports long digits)
            if (long.TryParse(val, out long numVal))
            {
                // The all-digit check rejects signs and spaces that long.TryParse would accept,
                // and those values fall through to the later rules. "01" at index 1 gives "02",
                // and "99" at index 1 gives "100".
                if (val.All(char.IsDigit))
                {
                    return (numVal + index).ToString().PadLeft(val.Length, '0');
                }
            }

            // Capital/Lowercase letters (handles single letters and rolling strings like "AA" -> "AB", "Z" -> "AA")
            if (val.All(char.IsLetter))
            {
                // A single letter is shifted by code point while it stays within its case. "A" at
                // index 2 gives "C". "Y" at index 3 would pass 'Z', so IncrementAlphabetical gives
                // "AB".
                if (val.Length == 1)
                {
                    char startChar = val[0];
                    int nextChar = startChar + index;
                    if (startChar >= 'A' && startChar <= 'Z')
                    {
                        return nextChar <= 'Z' ? ((char)nextChar).ToString() : IncrementAlphabetical(val, index);
                    }
                    else if (startChar >= 'a' && startChar <= 'z')
                    {
                        return nextChar <= 'z' ? ((char)nextChar).ToString() : IncrementAlphabetical(val, index);
                    }
                }
                // Multi-letter values go to IncrementAlphabetical, so "AA" at index 1 gives "AB".
                // Letters outside A-Z and a-z come back with the index appended.
                return IncrementAlphabetical(val, index);
            }

            // Alphanumeric (e.g. "A-01", "V1", "ABC202", "MEP002SR")
            string numericPart = new string(val.Where(char.IsNumber).ToArray());
            // The digits must form one contiguous run, meaning the first and last digit positions
            // span exactly the digit count. "MEP002SR" at index 1 gives "MEP003SR", while "A1B2"
            // has a gap and falls through.
            if (numericPart.Length > 0 && int.TryParse(numericPart, out int numPart))
            {
                int firstNumIndex = val.IndexOfAny("0123456789".ToCharArray());
                int lastNumIndex = val.LastIndexOfAny("0123456789".ToCharArray());

                if ((lastNumIndex - firstNumIndex + 1) == numericPart.Length)
                {
                    string prefix = val.Substring(0, firstNumIndex);
                    string suffix = val.Substring(lastNumIndex + 1);
                    int nextNum = numPart + index;
                    string formattedNum = nextNum.ToString().PadLeft(numericPart.Length, '0');
                    return prefix + formattedNum + suffix;
                }
            }

            // Fallback: increment last character (char or digit)
            if (!string.IsNullOrEmpty(val))
            {
                // A letter in the last place advances within its case, and one that passes the end
                // of its case hands the whole value to IncrementAlphabetical. Any other last
                // character moves forward by index in code points, so "1.1" at index 1 gives
                // "1.2".
                string prefix = val.Substring(0, val.Length - 1);
                char lastChar = val[val.Length - 1];
                int nextChar = lastChar + index;

                if (lastChar >= 'A' && lastChar <= 'Z')
                {
                    return nextChar <= 'Z' ? prefix + (char)nextChar : IncrementAlphabetical(val, index);
                }
                else if (lastChar >= 'a' && lastChar <= 'z')
                {
                    return nextChar <= 'z' ? prefix + (char)nextChar : IncrementAlphabetical(val, index);
                }
                return prefix + (char)nextChar;
            }

            return index.ToString();
        }

        /// <summary>
        /// Treats the letters as a bijective base-26 number, with A=1 through Z=26 and AA=27. It
        /// adds index and writes the result back in the case of the first letter. "AZ" is
        /// 1*26+26=52, and adding 1 gives 53, which converts back to "BA". A non-letter anywhere
        /// returns start with the index appended.
        /// </summary>
        private string IncrementAlphabetical(string start, int index)
        {
            long val = 0;
            foreach (var c in start)
            {
                if (c >= 'A' && c <= 'Z') val = val * 26 + (c - 'A' + 1);
                else if (c >= 'a' && c <= 'z') val = val * 26 + (c - 'a' + 1);
                else return start + index.ToString();
            }

            val += index;

            string result = "";
            bool isUpper = char.IsUpper(start[0]);
            while (val > 0)
            {
                // Decrementing before each digit makes 26 come out as 'Z' instead of carrying:
                // 26-1=25 gives 'Z' and leaves 0.
                val--;
                long rem = val % 26;
                char nextChar = isUpper ? (char)('A' + rem) : (char)('a' + rem);
                result = nextChar + result;
                val /= 26;
            }
            return result;
        }

        /// <summary>
        /// Callback given to each row for its view picker. It writes the grid edits, collects the
        /// view ids held by all other rows and shows the selector. On OK it places or removes
        /// viewports in one transaction. It returns the chosen ids, or null when the dialog is
        /// cancelled.
        /// </summary>
        private List<ElementId> SelectViews(SheetItemVm currentItem, HashSet<ElementId> currentSelections)
        {
            // Save TitleblockSelector combobox
            ApplyGridEditsToRevit();

            // View ids held by the other rows are passed to the selector as assignedGlobally, and
            // the current row's own ids are left out.
            var assignedGlobally = new HashSet<ElementId>();
            foreach (var item in Sheets)
            {
                if (item == currentItem) continue;
                // Loop through all currentviewIds
                foreach (var id in item.CurrentViewIds)
                {
                    assignedGlobally.Add(id);
                }
            }

            var vm = new ViewSelectorVm(_doc, currentSelections, assignedGlobally);
            var window = new ViewSelectorWindow(vm)
            {
                Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
            };
            window.ShowDialog();

            if (vm.DialogResult)
            {
                var selectedIds = vm.GetSelectedViewIds();
                using (Transaction t = new Transaction(_doc, "Update Sheet Views"))
                {
                    t.Start();
                    // The order matters. UpdateViews compares OriginalViewIds with CurrentViewIds,
                    // so the originals are reset to the new selection only after it has run. The
                    // next edit then compares against what is now on the sheet.
                    currentItem.CurrentViewIds = new HashSet<ElementId>(selectedIds);
                    UpdateViews(currentItem); // Physically reconcile any changes right away inside the transaction before committing DB
                    currentItem.OriginalViewIds.Clear();
                    foreach (var id in selectedIds) currentItem.OriginalViewIds.Add(id);
                    currentItem.PlacedViewCount = selectedIds.Count;
                    t.Commit();
                }
                return selectedIds;
            }
            return null;
        }

        /// <summary>
        /// Same flow as SelectViews for schedules. Every non-template schedule except "&lt;Revision
        /// Schedule&gt;" is offered, and UpdateSchedules runs before the original ids are reset.
        /// </summary>
        private List<ElementId> SelectSchedules(SheetItemVm currentItem, HashSet<ElementId> currentSelections)
        {
            // Save TitleblockSelector combobox
            ApplyGridEditsToRevit();

            var allSchedules = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate && s.Name != "<Revision Schedule>")
                .Cast<Element>()
                .ToList();

            var vm = new ItemSelectorVm(TranslationManager.Translate("SheetManager_SelectSchedulesTitle", "Select Schedules"), allSchedules, currentSelections);
            var window = new ItemSelectorWindow(vm)
            {
                Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
            };
            window.ShowDialog();

            if (vm.DialogResult)
            {
                var selectedIds = vm.GetSelectedIds();
                using (Transaction t = new Transaction(_doc, "Update Sheet Schedules"))
                {
                    t.Start();
                    currentItem.CurrentScheduleIds = new HashSet<ElementId>(selectedIds);
                    UpdateSchedules(currentItem);
                    currentItem.OriginalScheduleIds.Clear();
                    foreach (var id in selectedIds) currentItem.OriginalScheduleIds.Add(id);
                    currentItem.PlacedScheduleCount = selectedIds.Count;
                    t.Commit();
                }
                return selectedIds;
            }
            return null;
        }

        /// <summary>
        /// Same flow for legends. Every non-template legend view is offered, and UpdateLegends
        /// places or removes legend viewports before the original ids are reset.
        /// </summary>
        private List<ElementId> SelectLegends(SheetItemVm currentItem, HashSet<ElementId> currentSelections)
        {
            // Save TitleblockSelector combobox
            ApplyGridEditsToRevit();

            var allLegends = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.ViewType == ViewType.Legend && !v.IsTemplate)
                .Cast<Element>()
                .ToList();

            var vm = new ItemSelectorVm(TranslationManager.Translate("SheetManager_SelectLegendsTitle", "Select Legends"), allLegends, currentSelections);
            var window = new ItemSelectorWindow(vm)
            {
                Owner = Application.Current.Windows.OfType<SheetManagerWindow>().FirstOrDefault()
            };
            window.ShowDialog();

            if (vm.DialogResult)
            {
                var selectedIds = vm.GetSelectedIds();
                using (Transaction t = new Transaction(_doc, "Update Sheet Legends"))
                {
                    t.Start();
                    currentItem.CurrentLegendIds = new HashSet<ElementId>(selectedIds);
                    UpdateLegends(currentItem);
                    currentItem.OriginalLegendIds.Clear();
                    foreach (var id in selectedIds) currentItem.OriginalLegendIds.Add(id);
                    currentItem.PlacedLegendCount = selectedIds.Count;
                    t.Commit();
                }
                return selectedIds;
            }
            return null;
        }

        /// <summary>
        /// Rolls back the session group, which undoes every transaction committed while the window
        /// was open, including created, renumbered and deleted sheets, and then closes. Grid edits
        /// not yet written are discarded.
        /// </summary>
        private void OnCancel(object obj)
        {
            if (_tg != null && _tg.GetStatus() == TransactionStatus.Started)
            {
                _tg.RollBack();
            }
            CloseAction?.Invoke();
        }

        /// <summary>
        /// _isApplied is set first so that a later DisposeTransactionGroup does not write the grid
        /// again. The grid edits are then written inside the group, the group is committed and the
        /// window closes.
        /// </summary>
        private void OnApply(object obj)
        {
            _isApplied = true;
            ApplyGridEditsToRevit();
            if (_tg != null && _tg.GetStatus() == TransactionStatus.Started)
            {
                _tg.Commit();
            }
            CloseAction?.Invoke();
        }

        /// <summary>
        /// Brings the sheet's viewports in line with the row's view selection by comparing
        /// OriginalViewIds with CurrentViewIds, and equal sets do nothing. Callers run it inside an
        /// open transaction. New viewports are placed relative to the title block's bounding box on
        /// the sheet, or to fixed default extents when the sheet has none.
        /// </summary>
        private void UpdateViews(SheetItemVm itemVm)
        {
            ViewSheet sheet = itemVm.Sheet;
            var originalViews = itemVm.OriginalViewIds;
            var currentViews = itemVm.CurrentViewIds;

            if (originalViews.SetEquals(currentViews)) return;

            var currentViewports = new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .ToList();

            var titleblockInstance = new FilteredElementCollector(_doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .FirstOrDefault();

            BoundingBoxXYZ tbBox = titleblockInstance?.get_BoundingBox(sheet);
            XYZ tbMin = tbBox?.Min ?? new XYZ(0, 0, 0);
            // The defaults are used when no title block bounding box is available, and center is
            // the middle of whichever box applies.
            XYZ tbMax = tbBox?.Max ?? new XYZ(2.7, 1.9, 0);
            XYZ center = new XYZ(
                (tbMin.X + tbMax.X) / 2,
                (tbMin.Y + tbMax.Y) / 2,
                0
            );
            bool hasOriginalViews = originalViews.Count > 0;

            // There are three cases. With views before and the same count, positions are swapped.
            // With a different count, views are removed and added at the centre. With no views
            // before, the views are laid out fresh.
            if (hasOriginalViews)
            {
                // update views viewports
                if (originalViews.Count == currentViews.Count && currentViews.Count > 0)
                {
                    // Swap
                    var addedViews = currentViews.Except(originalViews).ToList();
                    // Determine removed views by index pair: removedViews[i] is replaced by addedViews[i]
                    var removedViews = originalViews.Except(currentViews).ToList();

                    // Equal set sizes give removed and added lists of the same length, so index i
                    // pairs them. {V1, V2} becoming {V1, V3} deletes V2's viewport and places V3
                    // at V2's old centre. A pair is placed only when the removed view's viewport
                    // is found on this sheet.
                    for (int i = 0; i < removedViews.Count; i++)
                    {
                        var viewport = currentViewports.FirstOrDefault(v => v.ViewId == removedViews[i]);
                        if (viewport != null)
                        {
                            XYZ viewportCenter = viewport.GetBoxCenter();
                            _doc.Delete(viewport.Id);

                            // CanAddViewToSheet is false for a view that cannot go on this sheet,
                            // such as one already placed on another sheet, and that view is
                            // skipped.
                            if (Viewport.CanAddViewToSheet(_doc, sheet.Id, addedViews[i]))
                            {
                                Viewport.Create(_doc, sheet.Id, addedViews[i], viewportCenter);
                            }
                        }
                    }
                }
                else
                {
                    // Remove
                    var removedViews = originalViews.Except(currentViews).ToList();
                    // Removed viewports are deleted, and each added view is placed at the sheet
                    // centre, so several added views start on top of each other.
                    foreach (var viewId in removedViews)
                    {
                        var viewport = currentViewports.FirstOrDefault(v => v.ViewId == viewId);
                        if (viewport != null)
                        {
                            _doc.Delete(viewport.Id);
                        }
                    }

                    // Add
                    var addedViews = currentViews.Except(originalViews).ToList();
                    foreach (var viewId in addedViews)
                    {
                        if (Viewport.CanAddViewToSheet(_doc, sheet.Id, viewId))
                        {
                            Viewport.Create(_doc, sheet.Id, viewId, center);
                        }
                    }
                }
            }
            else
            {
                // add views viewports
                var newCount = currentViews.Count;
                if (newCount == 0)
                {
                    return; // Nothing to add
                }

                var ordered = currentViews.ToList();

                // A single view goes to the centre.
                if (newCount == 1)
                {
                    var v = ordered[0];
                    if (Viewport.CanAddViewToSheet(_doc, sheet.Id, v))
                    {
                        Viewport.Create(_doc, sheet.Id, v, center);
                    }
                    return;
                }

                // 2 rows (row 1 upper, row 2 lower)
                int row1Count = newCount / 2;
                // Two rows are used: the upper row gets half the views rounded down and the lower
                // row the rest, each centred in equal-width slots. Five views on a sheet of width
                // W put two at W/4 and 3W/4 and three at W/6, W/2 and 5W/6, measured from the left
                // edge.
                int row2Count = newCount - row1Count;

                double sheetWidth = tbMax.X - tbMin.X;
                double sheetHeight = tbMax.Y - tbMin.Y;

                // The rows sit at three quarters and one quarter of the height.
                double y1 = tbMax.Y - (sheetHeight / 4.0);
                double y2 = tbMin.Y + (sheetHeight / 4.0);

                // Row 1
                double stepX1 = sheetWidth / row1Count;
                for (int i = 0; i < row1Count; i++)
                {
                    XYZ pt = new XYZ(tbMin.X + (i + 0.5) * stepX1, y1, 0);
                    if (Viewport.CanAddViewToSheet(_doc, sheet.Id, ordered[i]))
                    {
                        Viewport.Create(_doc, sheet.Id, ordered[i], pt);
                    }
                }

                // Row 2
                double stepX2 = sheetWidth / row2Count;
                for (int i = 0; i < row2Count; i++)
                {
                    XYZ pt = new XYZ(tbMin.X + (i + 0.5) * stepX2, y2, 0);
                    if (Viewport.CanAddViewToSheet(_doc, sheet.Id, ordered[row1Count + i]))
                    {
                        Viewport.Create(_doc, sheet.Id, ordered[row1Count + i], pt);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the first schedule instance found on this sheet for each deselected schedule,
        /// and places newly selected ones at the sheet centre. It does nothing when the sets are
        /// equal.
        /// </summary>
        private void UpdateSchedules(SheetItemVm itemVm)
        {
            ViewSheet sheet = itemVm.Sheet;
            var originalSchedules = itemVm.OriginalScheduleIds;
            var currentSchedules = itemVm.CurrentScheduleIds;

            if (originalSchedules.SetEquals(currentSchedules)) return;

            var currentScheduleInstances = new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>()
                .ToList();

            // Remove
            var removedSchedules = originalSchedules.Except(currentSchedules).ToList();
            foreach (var schedId in removedSchedules)
            {
                var instance = currentScheduleInstances.FirstOrDefault(i => i.ScheduleId == schedId);
                if (instance != null)
                {
                    _doc.Delete(instance.Id);
                }
            }

            // Add
            var addedSchedules = currentSchedules.Except(originalSchedules).ToList();
            var titleblockInstance = new FilteredElementCollector(_doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .FirstOrDefault();

            BoundingBoxXYZ tbBox = titleblockInstance?.get_BoundingBox(sheet);
            XYZ tbMin = tbBox?.Min ?? new XYZ(0, 0, 0);
            XYZ tbMax = tbBox?.Max ?? new XYZ(2.7, 1.9, 0);
            XYZ center = new XYZ(
                (tbMin.X + tbMax.X) / 2,
                (tbMin.Y + tbMax.Y) / 2,
                0
            );

            foreach (var schedId in addedSchedules)
            {
                ScheduleSheetInstance.Create(_doc, sheet.Id, schedId, center);
            }
        }
        
        /// <summary>
        /// Same comparison for legend viewports. A removed legend loses its viewport on this sheet,
        /// and added ones are placed at the centre when CanAddViewToSheet allows.
        /// </summary>
        private void UpdateLegends(SheetItemVm itemVm)
        {
            ViewSheet sheet = itemVm.Sheet;
            var originalLegends = itemVm.OriginalLegendIds;
            var currentLegends = itemVm.CurrentLegendIds;

            if (originalLegends.SetEquals(currentLegends)) return;

            var currentViewports = new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .ToList();

            // Remove
            var removedLegends = originalLegends.Except(currentLegends).ToList();
            foreach (var legendId in removedLegends)
            {
                var viewport = currentViewports.FirstOrDefault(v => v.ViewId == legendId);
                if (viewport != null)
                {
                    _doc.Delete(viewport.Id);
                }
            }

            // Add
            var addedLegends = currentLegends.Except(originalLegends).ToList();
            var titleblockInstance = new FilteredElementCollector(_doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .FirstOrDefault();

            BoundingBoxXYZ tbBox = titleblockInstance?.get_BoundingBox(sheet);
            XYZ tbMin = tbBox?.Min ?? new XYZ(0, 0, 0);
            XYZ tbMax = tbBox?.Max ?? new XYZ(2.7, 1.9, 0);
            XYZ center = new XYZ(
                (tbMin.X + tbMax.X) / 2,
                (tbMin.Y + tbMax.Y) / 2,
                0
            );

            foreach (var legendId in addedLegends)
            {
                if (Viewport.CanAddViewToSheet(_doc, sheet.Id, legendId))
                {
                    Viewport.Create(_doc, sheet.Id, legendId, center);
                }
            }
        }

        /// <summary>
        /// Moves each listed row up one place and keeps the listed rows in the same order.
        /// lastMovedTo marks the first slot a row can move into, so a row at the top, or directly
        /// under another blocked listed row, stays put. With rows 0, 1 and 3 listed, 0 and 1 stay
        /// and 3 moves to 2. Rows not in Sheets are ignored.
        /// </summary>
        public void MoveItemsUp(List<SheetItemVm> itemsToMove)
        {
            if (itemsToMove == null || itemsToMove.Count == 0) return;

            // Get sorted indices for items that actually exist in Sheets
            var indices = itemsToMove
                .Select(item => Sheets.IndexOf(item))
                .Where(idx => idx >= 0)
                .OrderBy(idx => idx)
                .ToList();

            int lastMovedTo = 0;

            foreach (var oldIdx in indices)
            {
                if (oldIdx > lastMovedTo)
                {
                    Sheets.Move(oldIdx, oldIdx - 1);
                    lastMovedTo = oldIdx;
                }
                else
                {
                    lastMovedTo = oldIdx + 1;
                }
            }
        }

        /// <summary>
        /// Mirror of MoveItemsUp, working from the bottom. A listed row at the last index, and any
        /// listed rows directly above it, stay, and other listed rows move down one. With 5 rows
        /// and rows 1, 3 and 4 listed, rows 4 and 3 stay and row 1 moves to 2.
        /// </summary>
        public void MoveItemsDown(List<SheetItemVm> itemsToMove)
        {
            if (itemsToMove == null || itemsToMove.Count == 0) return;

            // Get sorted indices for items that actually exist in Sheets (in reverse)
            var indices = itemsToMove
                .Select(item => Sheets.IndexOf(item))
                .Where(idx => idx >= 0)
                .OrderByDescending(idx => idx)
                .ToList();

            int lastMovedTo = Sheets.Count - 1;

            foreach (var oldIdx in indices)
            {
                if (oldIdx < lastMovedTo)
                {
                    Sheets.Move(oldIdx, oldIdx + 1);
                    lastMovedTo = oldIdx;
                }
                else
                {
                    lastMovedTo = oldIdx - 1;
                }
            }
        }

        /// <summary>
        /// Per-sheet buckets for OnBatchAlignViews: non-legend viewports, legend viewports and
        /// schedule instances, each in collector order. Their counts decide the grouping.
        /// </summary>
        private class SheetAlignmentInfo
        {
            public ViewSheet Sheet { get; set; }
            public List<Viewport> NormalViewports { get; set; } = new List<Viewport>();
            public List<Viewport> LegendViewports { get; set; } = new List<Viewport>();
            public List<ScheduleSheetInstance> Schedules { get; set; } = new List<ScheduleSheetInstance>();
        }
    }
}
