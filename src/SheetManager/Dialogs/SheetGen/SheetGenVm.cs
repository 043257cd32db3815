/*
 * Creates or updates Revit sheets from rows of an Excel worksheet. Settings are loaded in the
 * constructor, and the last used workbook, if it still exists, is read at once to fill the
 * worksheet list. LoadExcelInfo and RunImport each open a temporary copy of the workbook and
 * delete it afterwards. RunImport finds columns by header text, then handles the rows below in one
 * transaction, updating sheets whose number exists and creating the rest.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Others;
using LanvoRo.Localization;

namespace LanvoRo.SheetManager.Dialogs.SheetGen
{
    public class SheetGenVm : ViewModelBase
    {
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;

        private string _filePath;
        public string FilePath
        {
            get => _filePath;
            set { SetProperty(ref _filePath, value); }
        }

        private ObservableCollection<string> _worksheets = new ObservableCollection<string>();
        public ObservableCollection<string> Worksheets
        {
            get => _worksheets;
            set { SetProperty(ref _worksheets, value); }
        }

        private string _selectedWorksheet;
        public string SelectedWorksheet
        {
            get => _selectedWorksheet;
            set { SetProperty(ref _selectedWorksheet, value); }
        }

        public SheetGenSettings Settings { get; set; }

        public SheetGenVm(UIApplication uiapp)
        {
            _uiDoc = uiapp.ActiveUIDocument;
            _doc = _uiDoc.Document;
            Settings = SheetGenSettings.Load();

            // A remembered path that was moved or deleted is ignored silently, leaving the list
            // empty and FilePath null.
            if (!string.IsNullOrEmpty(Settings.LastExcelFilePath) && File.Exists(Settings.LastExcelFilePath))
            {
                LoadExcelInfo(Settings.LastExcelFilePath);
            }
        }

        public void LoadExcelInfo(string path)
        {
            // A fresh GUID name keeps copies apart; ClosedXML opens the copy, so the chosen file
            // is only read by File.Copy.
            var tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xlsx");
            try
            {
                File.Copy(path, tempFilePath, true);
                using (var wb = new XLWorkbook(tempFilePath))
                {
                    // The list is cleared only after the copy has opened, so a failed read keeps
                    // the previous worksheets, FilePath and selection.
                    Worksheets.Clear();
                    foreach (var ws in wb.Worksheets)
                    {
                        Worksheets.Add(ws.Name);
                    }
                    FilePath = path;
                    SelectedWorksheet = Worksheets.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                MyMsgBox.Show(string.Format(TranslationManager.Translate("SheetGen_MsgErrorReadingExcel", "Error reading Excel file: {0}"), ex.Message), "LanvoRo Notification!");
            }
            finally
            {
                if (File.Exists(tempFilePath))
                {
                    try { File.Delete(tempFilePath); } catch { }
                }
            }
        }

        public void SaveSettings()
        {
            // Only a path that still exists is remembered; otherwise the previously stored path
            // stays, while the other settings are saved regardless.
            if (File.Exists(FilePath))
            {
                Settings.LastExcelFilePath = FilePath;
            }
            Settings.Save();
        }

        public bool RunImport()
        {
            // Each check below shows a message and returns false before any file is copied or the
            // model is touched.
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                MyMsgBox.Show(TranslationManager.Translate("SheetGen_MsgSelectValidExcel", "Please select a valid Excel file."), "LanvoRo Notification!");
                return false;
            }

            if (string.IsNullOrEmpty(SelectedWorksheet))
            {
                MyMsgBox.Show(TranslationManager.Translate("SheetGen_MsgSelectWorksheet", "Please select a worksheet."), "LanvoRo Notification!");
                return false;
            }

            var titleRowIdx = Settings.TitleRowIndex;
            // The row index is 1-based, matching ClosedXML rows; zero or negative is rejected
            // here, before ClosedXML would see it.
            if (titleRowIdx < 1)
            {
                MyMsgBox.Show(TranslationManager.Translate("SheetGen_MsgTitleRowIndexMin", "Title Row Index must be at least 1."), "LanvoRo Notification!");
                return false;
            }

            var tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xlsx");
            try
            {
                File.Copy(FilePath, tempFilePath, true);
                using (var wb = new XLWorkbook(tempFilePath))
                {
                    var ws = wb.Worksheet(SelectedWorksheet);
                    var headerRow = ws.Row(titleRowIdx);

                    int colSheetNumIdx = -1;
                    int colSheetNameIdx = -1;
                    int colTitleblockIdx = -1;

                    // Header cells are trimmed and compared case-insensitively. Because of the
                    // else-if chain, one cell fills at most one column. If several cells carry the
                    // same header, the one enumerated last wins.
                    foreach (var cell in headerRow.CellsUsed())
                    {
                        string val = cell.GetString().Trim();
                        if (string.Equals(val, Settings.SheetNumberHeader, StringComparison.OrdinalIgnoreCase))
                        {
                            colSheetNumIdx = cell.Address.ColumnNumber;
                        }
                        else if (string.Equals(val, Settings.SheetNameHeader, StringComparison.OrdinalIgnoreCase))
                        {
                            colSheetNameIdx = cell.Address.ColumnNumber;
                        }
                        else if (string.Equals(val, Settings.TitleBlockHeader, StringComparison.OrdinalIgnoreCase))
                        {
                            colTitleblockIdx = cell.Address.ColumnNumber;
                        }
                    }

                    // Only the sheet-number column is required; a missing name or titleblock
                    // column leaves its index at -1 and the defaults below apply.
                    if (colSheetNumIdx == -1)
                    {
                        MyMsgBox.Show(string.Format(TranslationManager.Translate("SheetGen_MsgColumnHeaderNotFound", "Cannot find column with header '{0}'."), Settings.SheetNumberHeader), "LanvoRo Notification!");
                        return false;
                    }

                    // All rows share one transaction, so a stop partway through undoes the rows
                    // already handled. For example, with data in rows 2 to 6 and row 5 blank,
                    // nothing from rows 2 to 4 is kept.
                    using (var t = new Transaction(_doc, "Sheet Gen"))
                    {
                        t.Start();

                        // Collected once before the loop; sheets created by this run are not added
                        // to the list.
                        var existingSheets = new FilteredElementCollector(_doc)
                            .OfClass(typeof(ViewSheet))
                            .Cast<ViewSheet>()
                            .ToList();

                        var titleblocks = new FilteredElementCollector(_doc)
                            .OfCategory(BuiltInCategory.OST_TitleBlocks)
                            .OfClass(typeof(FamilySymbol))
                            .Cast<FamilySymbol>()
                            .ToList();

                        // Fallback titleblock type for rows that name none or name one not found;
                        // it is the first type the collector returns, and null in a project
                        // without titleblocks.
                        var defaultTb = titleblocks.FirstOrDefault();

                        int countNew = 0;
                        int countUpdated = 0;

                        // With no used rows the last row falls back to the title row, so the loop
                        // runs zero times and the import commits with both counts at 0. Blank rows
                        // between data rows are still read.
                        int lastRowNum = ws.LastRowUsed()?.RowNumber() ?? titleRowIdx;
                        for (int r = titleRowIdx + 1; r <= lastRowNum; r++)
                        {
                            string sheetNumStr = ws.Cell(r, colSheetNumIdx).GetString().Trim();
                            
                            // A blank sheet number is not skipped: it ends the whole import and
                            // rolls back the transaction.
                            if (string.IsNullOrEmpty(sheetNumStr))
                            {
                                MyMsgBox.Show(string.Format(TranslationManager.Translate("SheetGen_MsgEmptySheetNum", "Row {0} has empty Sheet Number. Stopping import."), r), "LanvoRo Notification!");
                                t.RollBack();
                                return false;
                            }

                            string sheetNameStr = (colSheetNameIdx != -1) ? ws.Cell(r, colSheetNameIdx).GetString().Trim() : "";
                            if (string.IsNullOrEmpty(sheetNameStr)) sheetNameStr = "Unknown";

                            string tbNameStr = (colTitleblockIdx != -1) ? ws.Cell(r, colTitleblockIdx).GetString().Trim() : "";
                            
                            var targetTb = defaultTb;
                            if (!string.IsNullOrEmpty(tbNameStr))
                            {
                                // A cell matches either the type name alone or "Family - Type",
                                // ignoring case. An unmatched name keeps the default type without
                                // any message.
                                var foundTb = titleblocks.FirstOrDefault(x => 
                                    x.Name.Equals(tbNameStr, StringComparison.OrdinalIgnoreCase) || 
                                    (x.FamilyName + " - " + x.Name).Equals(tbNameStr, StringComparison.OrdinalIgnoreCase));
                                if (foundTb != null) targetTb = foundTb;
                            }

                            // An inactive family symbol is activated and the document regenerated
                            // before the symbol is placed or assigned below.
                            if (targetTb != null && !targetTb.IsActive)
                            {
                                targetTb.Activate();
                                _doc.Regenerate();
                            }

                            var existingSheet = existingSheets.FirstOrDefault(x => x.SheetNumber.Equals(sheetNumStr, StringComparison.OrdinalIgnoreCase));

                            if (existingSheet != null)
                            {
                                existingSheet.Name = sheetNameStr;
                                // When a row names no titleblock, targetTb is the default type, so
                                // the titleblocks already on the sheet are switched to that
                                // default too.
                                if (targetTb != null)
                                {
                                    var instances = new FilteredElementCollector(_doc, existingSheet.Id)
                                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                        .ToElements();
                                    foreach (var inst in instances)
                                    {
                                        if (inst is FamilyInstance fInst)
                                        {
                                            fInst.Symbol = targetTb;
                                        }
                                    }
                                }
                                countUpdated++;
                            }
                            else
                            {
                                // Only creating a sheet needs a titleblock; rows that update
                                // existing sheets pass even in a project without one.
                                if (targetTb == null)
                                {
                                    MyMsgBox.Show(TranslationManager.Translate("SheetGen_MsgNoTitleBlock", "No TitleBlock found in the project. Cannot create sheet."), "LanvoRo Notification!");
                                    t.RollBack();
                                    return false;
                                }

                                var vs = ViewSheet.Create(_doc, targetTb.Id);
                                vs.SheetNumber = sheetNumStr;
                                vs.Name = sheetNameStr;
                                countNew++;
                            }
                        }

                        // Commit happens only after every row succeeded. For example, 3 new
                        // numbers and 2 matching existing ones give "Created: 3, Updated: 2".
                        t.Commit();
                        MyMsgBox.Show(string.Format(TranslationManager.Translate("SheetGen_MsgDone", "Done! Created: {0}, Updated: {1}."), countNew, countUpdated), "LanvoRo Notification!");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                MyMsgBox.Show(string.Format(TranslationManager.Translate("SheetGen_MsgImportError", "An error occurred during import: {0}"), ex.Message), "LanvoRo Notification!");
                return false;
            }
            finally
            {
                // The temporary copy is removed on every exit path, including the early returns
                // inside the transaction.
                if (File.Exists(tempFilePath))
                {
                    try { File.Delete(tempFilePath); } catch { }
                }
            }
        }
    }
}
