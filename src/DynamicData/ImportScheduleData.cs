/*
 * Imports cell values from an exported Excel sheet back into Revit element parameters while the
 * sheet stays open in Excel. The constructor shows a note window and hands off to LoopBackground.
 * LoopBackground waits for Excel to lock the file, then polls it each second and calls ImportExcel
 * whenever its last write time changes, all inside one TransactionGroup. ImportExcel reads the
 * header rows into ParameterDescriptor objects and writes each data row in transactions committed
 * every 50 sheet rows. It also ungroups any group holding an edited element through
 * HandleAndUngroup and UngroupSafe. Those groups, kept in _processedGroups, are rebuilt by
 * RegroupProcessedGroups, and their unused group types are removed by DeleteEmptyGroupTypes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using LanvoRo.DynamicData.Dialogs;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.Localization;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.WPF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using Document = Autodesk.Revit.DB.Document;
using Group = Autodesk.Revit.DB.Group;

namespace LanvoRo.DynamicData
{
    /// <summary>
    /// Instances keep state across calls: _pathX is set once by the constructor, and
    /// _processedGroups is filled during one ImportExcel call and emptied at both its start and its
    /// end.
    /// </summary>
    public class ImportScheduleData
    {
        /// <summary>
        /// Progress bars are refreshed only on the first item, the last item and every 25th row or
        /// 10th element, as decided by ShouldUpdateProgress, so that not every row or element posts
        /// an update to the dispatcher.
        /// </summary>
        private const int RowProgressUpdateInterval = 25;
        private const int ElementProgressUpdateInterval = 10;
        private readonly string _pathX;
        private FileInfo _dt;
        private string _fileName;
        private List<Element> elems;
        private UIApplication uiApp;
        private int unDelRows;

        // Mapping Key / Value:
        // Key = ID of a Group → will be ungrouped, becomes new standalone element.
        // Value = Containing Information, ID of Type and Name of the Group !!!(Group Of Group Type),
        //         ID of its parent, and nested level of Tracking items
        private readonly Dictionary<ElementId, GroupLanvoroClass> _processedGroups = new Dictionary<ElementId, GroupLanvoroClass>();

        /// <summary>
        /// Provides a class constructor for the Dynamic Parameters Class
        /// </summary>
        public ImportScheduleData()
        {
        }

        /// <summary>
        /// Provides a class constructor for the Dynamic Parameters Class
        /// </summary>
        public ImportScheduleData(UIApplication uiapp,
            bool run)
        {
            // With run false the object is built but nothing is shown or imported, and _pathX
            // stays null.
            if (!run) return;
            uiApp = uiapp;
            var MainHwnd = uiapp.MainWindowHandle;

            // The note window is owned by Revit's main window handle, so it stays above it. It
            // remains open for the whole import session and is closed after LoopBackground
            // returns, including when an exception was reported.
            var noteBox = new NoteBox();
            new WindowInteropHelper(noteBox).Owner = MainHwnd;
            noteBox.Show();

            try
            {
                // 1. Determine the exported FILE PATH (SAME AS EXPORT)
                _pathX = ExportScheduleDataCmd.OutputPath;

                // 2. Wait until file is released by other programs
                LoopBackground(uiapp.ActiveUIDocument.Document);
            }
            catch (Exception ex)
            {
                // Any exception from the wait or import loop is shown as its full text, and the
                // note box below is still closed.
                MyMsgBox.Show(ex.ToString());
            }

            noteBox.Close();
        }

        /// <summary>
        /// Function to retry until the file is released
        /// </summary>
        private void LoopBackground(Document doc)
        {
            // The write time captured here is the baseline: only a save made after this moment
            // triggers an import.
            var fi = new FileInfo(_pathX);
            var lastWriteTime = fi.LastWriteTime;


            // Receives the path of a temporary copy from ImportExcel; the copy is deleted once the
            // session ends.
            string tempFileCreated = null;

            // Kiểm tra Excel đã mở thực sự chưa (nếu mở thì xem như không dùng nữa)
            const int maxWaitTime = 5; // 5 giây timeout
            const int checkInterval = 1000; // 1 giây
            int waitCount = 0;
            // This first loop waits for Excel to open and lock the file, checking once per second,
            // and breaks as soon as the file is in use. If the file never becomes locked and the
            // user declines to retry, the polling loop below does not run and the group is
            // assimilated empty.
            while (waitCount < maxWaitTime)
            {
                if (IsFileInUseCmd.IsFileInUse(_pathX))
                {
                    break;
                }
                Thread.Sleep(checkInterval);
                // The prompt appears on the fifth check, when waitCount is 4. Yes sets the count
                // to 0 and the increment makes it 1, so four more one-second checks follow before
                // the next prompt. No lets the loop end.
                if (waitCount == maxWaitTime - 1)
                {
                    var result = MyMsgBox.Show(
                        TranslationManager.Translate("Msg_ExcelOpenTimeout", "The program is opening the exported Excel but it takes a lot of time. Do you want to retry?"),
                        string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes) waitCount = 0;
                }
                waitCount++;
            }

            // Every transaction committed by each import, by the regroup and by the group-type
            // cleanup is gathered in this group. Assimilate merges them into a single undo step
            // named Import Data.
            using (var tg = new TransactionGroup(doc, "Import Data"))
            {
                tg.Start();

                // Polls once per second for as long as Excel holds the file, so closing the file
                // in Excel ends the session. Each save changes the last write time and triggers
                // one import.
                while (IsFileInUseCmd.IsFileInUse(_pathX))
                {
                    Thread.Sleep(checkInterval);
                    // Refresh is needed because FileInfo caches LastWriteTime from the first time
                    // it was read.
                    fi.Refresh();

                    if (fi.LastWriteTime != lastWriteTime)
                    {
                        var success = ImportExcel(doc, _pathX, ref tempFileCreated);
                        // Recording the new write time, whatever the result, stops the same saved
                        // version from being imported twice while the file stays open.
                        lastWriteTime = fi.LastWriteTime;

                        // A false result covers a missing file, an empty sheet, a missing LanvoRo
                        // marker, too-deep groups or a caught exception. This general message then
                        // follows any message ImportExcel has already shown.
                        if (!success)
                        {
                            MyMsgBox.Show(TranslationManager.Translate("Msg_ImportError", "Unable to import data! The Excel file may be malformed!\nPlease make sure you import the Excel file that was exported from the 'Modify Schedule' command -> 'Export Data' tab."),
                                "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                        }
                        else
                        {
                            // On success a self-closing box reports completion; ShowDialog blocks
                            // until that box closes, and then polling resumes.
                            var autoCloseBox = new AutoCloseBox(1000);
                            autoCloseBox.MessageTextBlock.Text = TranslationManager.Translate("Msg_TaskCompleted", "Task Completed!");
                            autoCloseBox.ShowDialog();
                        }
                    }
                }

                tg.Assimilate();
            }

            // Deleted only after Excel has released the original, because the copy is made only
            // while the original is locked; tempFileCreated holds the path from the last import
            // call.
            if (tempFileCreated != null) File.Delete(tempFileCreated);
        }

        /// <summary>
        /// Import Excel
        /// </summary>
        public bool ImportExcel(Document doc, string pathX, ref string tempFilePath)
        {
            // The ref path is reset on every call, so the caller only ever sees a temp path
            // created by this call.
            tempFilePath = null;
            // Clearing here drops any group records left over from a previous call.
            _processedGroups.Clear();

            var subProcessBarWindow = new SubProcessBarWindow();

            try
            {
                subProcessBarWindow.Show();

                // Open previously exported Excel file directly
                var exportedFile = new FileInfo(pathX);
                // Returning false here still runs the finally block, which closes the progress
                // window.
                if (!exportedFile.Exists)
                {
                    MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_FileNotFound", "File not found: {0}"), pathX),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    return false;
                }

                var importFile = exportedFile.FullName;

                // While Excel holds the file, it is copied to LanvoRoTemp.xlsx in the same folder,
                // overwriting any earlier copy. The workbook is then read from that copy, whose
                // path is handed back through tempFilePath.
                if (IsFileInUseCmd.IsFileInUse(exportedFile.FullName))
                {
                    // Excel may be open, create temp copy to read
                    var tempFilePath2 = Path.Combine(Path.GetDirectoryName(exportedFile.FullName), "LanvoRoTemp.xlsx");
                    File.Copy(exportedFile.FullName, tempFilePath2, true);
                    importFile = tempFilePath2;
                    tempFilePath = importFile;
                }
                
                using (var wb = new XLWorkbook(importFile))
                {
                    var wsExport = wb.Worksheet(1);
                    var nCol = 0;
                    var nRow = 0;

                    // RangeUsed returns null for an empty sheet, which ends the import with false.
                    // Because cell A1 must hold the marker, the used range starts at A1, and these
                    // counts equal the last used column and row numbers.
                    var usedRange = wsExport.RangeUsed();
                    if (usedRange != null)
                    {
                        nCol = usedRange.ColumnCount();
                        nRow = usedRange.RowCount();
                    }
                    else return false;

                    // Cell A1 must read exactly LanvoRo; any other sheet is rejected before
                    // anything is changed.
                    var specialKey = wsExport.Cell(1, 1).Value.ToString();


                    if (specialKey != "LanvoRo") return false;

                    // Each column from B onward is described by header rows 1 to 7: name,
                    // parameter id, data type text, type id, storage type, editability and unit
                    // id. Descriptor index k corresponds to sheet column k + 2.
                    var parameterDescriptors = new List<ParameterDescriptor>();
                    // Start at Column 2
                    // Editable ELements (Nominated)
                    for (var i = 2; i <= nCol; i++)
                    {
                        var dataType = wsExport.Cell(3, i).Value.ToString();
                        var unitId = wsExport.Cell(7, i).Value.ToString();
                        // TrueDisplay and UnitTypeId are derived once per column here instead of
                        // once per cell.
                        var par = new ParameterDescriptor
                        {
                            Name = wsExport.Cell(1, i).Value.ToString(),
                            ParameterId = wsExport.Cell(2, i).Value.ToString(),
                            DataType = dataType,
                            TypeId = wsExport.Cell(4, i).Value.ToString(),
                            StorageTypeFromSheet = wsExport.Cell(5, i).Value.ToString(),
                            CanModify = wsExport.Cell(6, i).Value.ToString(),
                            UnitId = unitId,
                            TrueDisplay = GetTrueDisplay(dataType),
                            UnitTypeId = CreateUnitTypeId(unitId)
                        };
                        parameterDescriptors.Add(par);
                    }
                    // firstDataRow: if non-editable ELements -> 8 else editable -> 9
                    var firstDataRow = 9;
                    // Column A of row 8 decides where data starts. If it reads ElementId, that row
                    // is a label row and data starts at row 9; otherwise data starts at row 8.
                    if (wsExport.Cell(8, 1).Value.ToString() != "ElementId")
                        firstDataRow = 8;
                    // Example: nRow 120 with firstDataRow 9 gives 112 data rows. When there are no
                    // data rows, the bar maximum is set to 1 instead of 0.
                    var totalDataRows = Math.Max(0, nRow - (firstDataRow - 1));
                    subProcessBarWindow.MainProgressBar.Maximum = totalDataRows > 0 ? totalDataRows : 1;
                    var rowCounter = 0;

                    // Create Transaction
                    const int chunkSize = 50; // SỐ ROW MỖI LẦN COMMIT
                    // One Transaction object is reused: it is committed and restarted every 50
                    // sheet rows, so earlier chunks stay committed if a later row stops the
                    // import. Disposing it while still started rolls back only the open chunk.
                    using (var subTrans = new Transaction(doc, "Import chunk"))
                    {
                        // MUST Set on the START (before subTrans.Start();)
                        var fho = subTrans.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(new Others.DeleteWarningSuper());
                        subTrans.SetFailureHandlingOptions(fho);
                        subTrans.Start();

                        // i is the sheet row number, not a count of data rows, so chunk boundaries
                        // fall on sheet rows 50, 100 and so on. With data starting at row 9, the
                        // first chunk covers 42 rows.
                        for (var i = firstDataRow; i <= nRow; i++)
                        {
                            // Update main Revit UI (private methode bring to public use directly) / Thông báo phân đoạn đang import
                            if (i % chunkSize == 0)
                            {
                                // Announces on the progress window that a chunk is about to be
                                // committed at this row.
                                subProcessBarWindow.Dispatcher.Invoke(() =>
                                {
                                    subProcessBarWindow.MainProgressText.Text = "Starting transaction...";
                                    subProcessBarWindow.SubProgressText.Text = $"Revit is processing the commit '{i}/{nRow}'. Please wait...";
                                }, DispatcherPriority.Background);
                            }

                            // Update only when needed (row level)
                            rowCounter++;
                            // rowCounter counts every data row, including blank ones skipped
                            // below, so the bar can reach its maximum.
                            if (ShouldUpdateProgress(rowCounter, totalDataRows, RowProgressUpdateInterval))
                            {
                                // currentRow is the 1-based position among data rows: sheet row 9
                                // with firstDataRow 9 gives 1.
                                var currentRow = i - (firstDataRow - 1);
                                subProcessBarWindow.Dispatcher.Invoke(() =>
                                {
                                    // Maximum is a double, so rowCounter / Maximum is a fractional
                                    // division. Example: 30 of 112 rows gives 26.8, shown as 27%.
                                    var progressPercent = subProcessBarWindow.MainProgressBar.Maximum > 0
                                        ? Math.Round((rowCounter / subProcessBarWindow.MainProgressBar.Maximum) * 100)
                                        : 100;
                                    subProcessBarWindow.MainProgressText.Text = $"{progressPercent}% | Row {currentRow}";
                                    subProcessBarWindow.MainProgressBar.Value = rowCounter;
                                }, DispatcherPriority.Background);
                            }

                            // Column A can hold several element ids separated by '|', so one row
                            // may write the same values to many elements.
                            var elementId = wsExport.Cell(i, 1).Value.ToString();

                            // Blank id cells and cells without a parsable id are skipped, but they
                            // still count toward progress and chunk boundaries.
                            if (string.IsNullOrWhiteSpace(elementId)) continue;

                            var elementIds = ParseElementIds(elementId);
                            if (elementIds.Count == 0) continue;

                            // Then import data
                            var cellData = new string[parameterDescriptors.Count];
                            // Start at Column 2
                            for (var columnIndex = 0; columnIndex < parameterDescriptors.Count; columnIndex++)
                            {
                                var excelCell = wsExport.Cell(i, columnIndex + 2);
                                // GetFormattedString returns the text as Excel displays it, which
                                // is what is compared with AsValueString and parsed below.
                                cellData[columnIndex] = excelCell.GetFormattedString(null);
                            }

                            subProcessBarWindow.SubProgressBar.Maximum = elementIds.Count > 0 ? elementIds.Count : 1;
                            var elementCounter = 0;
                            // createdType is reset for each row. Once a row duplicates a type,
                            // every later element in that row writes its type parameters into the
                            // duplicate.
                            ElementType createdType = null;
                            foreach (var id in elementIds)
                            {
                                elementCounter++;
                                Element element = null;

                                try
                                {
                                    // Ids that throw or resolve to no element are skipped without
                                    // a message.
                                    element = doc.GetElement(id);
                                }
                                catch
                                {
                                    continue;
                                }
                                if (element == null) continue;

                                if (ShouldUpdateProgress(elementCounter, elementIds.Count, ElementProgressUpdateInterval))
                                {
                                    // The name is read outside the lambda, and null becomes
                                    // Unknown.
                                    var elementName = element.Name ?? "Unknown";
                                    subProcessBarWindow.Dispatcher.Invoke(() =>
                                    {
                                        var progressPercent = subProcessBarWindow.SubProgressBar.Maximum > 0
                                            ? Math.Round((elementCounter / subProcessBarWindow.SubProgressBar.Maximum) * 100)
                                            : 100;
                                        subProcessBarWindow.SubProgressText.Text = $"{progressPercent}% | {elementName}";
                                        subProcessBarWindow.SubProgressBar.Value = elementCounter;
                                    }, DispatcherPriority.Background);
                                }

                                // Handle and Ungroup selected Element ID (Group/GroupType/Element)
                                try
                                {
                                    // Elements inside groups are ungrouped before editing. False
                                    // means nesting deeper than two levels: the whole import
                                    // stops, and the open chunk is rolled back when the
                                    // transaction is disposed. Groups ungrouped in earlier
                                    // committed chunks are rebuilt by the finally block.
                                    if (!HandleAndUngroup(doc, element))
                                    {
                                        MyMsgBox.Show("Too many nested groups (>2). The import process cannot continue.",
                                            "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                                        return false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An ungrouping error skips only this element; the remaining
                                    // ids in the row are still processed.
                                    MyMsgBox.Show($"SKIP element: {element.Name}\n----------\nERROR:\n{ex}");
                                    continue;
                                }

                                ElementType elementType = null;
                                try
                                {
                                    // A failing type lookup leaves elementType null, so only
                                    // instance parameters are found unless the row has a duplicate
                                    // type.
                                    elementType = doc.GetElement(element.GetTypeId()) as ElementType;
                                }
                                catch
                                {
                                    elementType = null;
                                }

                                var instanceParameters = element.Parameters;
                                // Parameters are keyed by the string form of their id, which
                                // matches the ids in row 2 of the sheet.
                                var instanceParametersById = BuildParameterMap(instanceParameters);

                                ParameterSet typeParameters = null;
                                if (elementType != null)
                                {
                                    typeParameters = elementType.Parameters;
                                }

                                // If this row already created a duplicated type, write parameters to it.
                                if (createdType != null)
                                {
                                    typeParameters = createdType.Parameters;
                                }

                                // The type map comes from the element's own type or, once one
                                // exists, from the row's duplicate type.
                                var typeParametersById = BuildParameterMap(typeParameters);

                                // Loop through each parameter in the view.
                                // Notice that we used the index, columnIndex. The index allows us to point to the value
                                // in the [Excel file].
                                for (var columnIndex = 0; columnIndex < parameterDescriptors.Count; columnIndex++)
                                {
                                    // Columns marked Unmodifiable in row 6, in any letter case,
                                    // are never written.
                                    var column = parameterDescriptors[columnIndex];
                                    if (string.Equals(column.CanModify, "Unmodifiable", StringComparison.OrdinalIgnoreCase))
                                        continue;

                                    // Get Element Parameter
                                    var elementParameter = GetParameterById(
                                        instanceParametersById,
                                        typeParametersById,
                                        column.ParameterId);

                                    // Skip if could not get parameter
                                    if (elementParameter == null || elementParameter.IsReadOnly) continue;

                                    // Extract Excel value
                                    var rawExcelValue = cellData[columnIndex];

                                    // SKIP nếu giá trị giống hệt (tăng hiệu suất cực mạnh khi file lớn)
                                    try
                                    {
                                        // When the displayed value already equals the cell text
                                        // exactly, the parameter is left untouched. The exception
                                        // is a row that created a duplicate type, where writing
                                        // continues so the duplicate receives the row's values.
                                        var currentValueString = elementParameter.AsValueString();
                                        if (string.Equals(currentValueString, rawExcelValue, StringComparison.Ordinal) && createdType == null)
                                            continue;   // Không thay đổi gì → bỏ qua, không tính progress
                                    }
                                    catch (Exception)
                                    {
                                        // AsValueString có thể fail với một số parameter đặc biệt → để tiếp tục bình thường
                                    }

                                    try
                                    {
                                        // 1. Type parameter
                                        if (elementParameter.StorageType == StorageType.ElementId)
                                        {
                                            // A blank type cell leaves the element's type
                                            // unchanged.
                                            if (string.IsNullOrWhiteSpace(rawExcelValue)) continue;

                                            // Check xem có phải SYMBOL_ID_PARAM không
                                            var def = elementParameter.Definition as InternalDefinition;
                                            // Only the element's type parameter is written in this
                                            // ElementId branch; no branch below writes other
                                            // ElementId parameters.
                                            if (def != null && def.BuiltInParameter == BuiltInParameter.SYMBOL_ID_PARAM)
                                            {
                                                // The cell holds a type name, matched exactly and
                                                // with case sensitivity against the names of the
                                                // types this element may take.
                                                var validTypeIds = element.GetValidTypes().ToList();
                                                var assigned = false;

                                                foreach (var typeId in validTypeIds)
                                                {
                                                    var vt = doc.GetElement(typeId) as ElementType;
                                                    if (vt == null) continue;
                                                    if (!string.Equals(vt.Name, rawExcelValue, StringComparison.Ordinal)) continue;

                                                    // After switching the type, the type parameter map
                                                    // is rebuilt so later columns of this row write to
                                                    // the new type's parameters.
                                                    elementParameter.Set(typeId);
                                                    typeParameters = vt.Parameters;
                                                    typeParametersById = BuildParameterMap(typeParameters);

                                                    assigned = true;
                                                    break;
                                                }

                                                // Nếu không tìm thấy type chính xác → nhân bản
                                                if (!assigned && validTypeIds.Count > 0)
                                                {
                                                    var lasttype = doc.GetElement(validTypeIds.Last()) as ElementType;
                                                    if (lasttype != null)
                                                    {
                                                        var cleanName = CleanName(rawExcelValue);
                                                        // A name that is blank after cleaning skips this
                                                        // column.
                                                        if (string.IsNullOrWhiteSpace(cleanName)) continue;

                                                        var newtype = lasttype.Duplicate(cleanName);
                                                        createdType = newtype;
                                                        elementParameter.Set(newtype.Id);

                                                        typeParameters = newtype.Parameters;
                                                        typeParametersById = BuildParameterMap(typeParameters);
                                                    }
                                                }
                                            }
                                        }

                                        // 2. String parameter
                                        if (elementParameter.StorageType == StorageType.String)
                                        {
                                            if (string.IsNullOrWhiteSpace(rawExcelValue))
                                                elementParameter.Set(string.Empty); // rỗng thì set string.Empty
                                            else
                                                elementParameter.Set(rawExcelValue);
                                        }

                                        // 3. Yes/No parameter
                                        else if (column.TypeId != null &&
                                                 column.TypeId.Contains("bool") &&
                                                 elementParameter.StorageType == StorageType.Integer)
                                        {
                                            // Yes/No columns are those whose type id contains bool
                                            // and whose storage is integer. The cell is compared,
                                            // ignoring case, with the part of row 3 before '/'.
                                            // Example: data type 'Yes/No' with cell 'yes' gives 1;
                                            // any other text gives 0.
                                            var boolValue = string.Equals(rawExcelValue, column.TrueDisplay, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                            elementParameter.Set(boolValue);
                                        }

                                        else
                                        {
                                            // 4. INTEGER, DOUBLE, NUMERIC, CURRENCY (= NUMERIC)
                                            if (elementParameter.StorageType == StorageType.Integer ||
                                                elementParameter.StorageType == StorageType.Double)
                                            {
                                                // A blank numeric cell sets the value to zero
                                                // instead of leaving it unchanged.
                                                if (string.IsNullOrWhiteSpace(rawExcelValue))
                                                {
                                                    if (elementParameter.StorageType == StorageType.Double) elementParameter.Set(0.0);
                                                    else elementParameter.Set(0);
                                                    continue;
                                                }

                                                // Universal number extraction (fixes integer parameters with unit display)
                                                if (!TryParseNumber(rawExcelValue, out var numericValue)) continue;

                                                // Unified conversion logic
                                                if (elementParameter.StorageType == StorageType.Double)
                                                {
                                                    // Cells without digits were skipped just above.
                                                    // Default converts from the parameter's current
                                                    // display unit; any other unit id converts from the
                                                    // column's stored unit. If the conversion throws,
                                                    // the parsed number is written as it is.
                                                    try
                                                    {
                                                        var unitId = column.UnitId;

                                                        if (unitId == "Default")
                                                        {
                                                            // Excel displayed in project display unit
                                                            var currentDisplayUnit = elementParameter.GetUnitTypeId();
                                                            numericValue = UnitUtils.ConvertToInternalUnits(numericValue, currentDisplayUnit);
                                                        }
                                                        else
                                                        {
                                                            // Otherwise convert using stored UnitTypeId
                                                            numericValue = UnitUtils.ConvertToInternalUnits(
                                                                numericValue,
                                                                column.UnitTypeId);
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        // ignore conversion failure
                                                    }

                                                    // Double values are stored in Revit internal units.
                                                    // Example: 1500 read from a column in millimetres
                                                    // becomes about 4.92 feet.
                                                    elementParameter.Set(numericValue);
                                                }
                                                else // Integer
                                                {
                                                    // Integer parameters take the rounded number, so
                                                    // '2.6' becomes 3. Math.Round uses banker's rounding
                                                    // by default, so '2.5' becomes 2.
                                                    var intValue = (int)Math.Round(numericValue);
                                                    elementParameter.Set(intValue);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // An error while writing one parameter is reported, and
                                        // the loop moves on to the next column of the same
                                        // element.
                                        MyMsgBox.Show($"SKIP element: {element.Name}\n----------\nERROR:\n{ex}");
                                    }
                                }
                            }
                            // Commit state during Each Chunk
                            if (i % chunkSize == 0)
                            {
                                // Restarting immediately after the commit keeps a transaction open
                                // for the next row.
                                subTrans.Commit();
                                subTrans.Start();
                            }
                        }

                        // Commit LAST chunk
                        if (subTrans.GetStatus() == TransactionStatus.Started)
                        {
                            // Commits the rows after the last multiple of 50. Each commit inside
                            // the loop is followed by Start, so a transaction is open here even
                            // when the last row ended a chunk.
                            subTrans.Commit();
                        }

                    }

                    // Regroup all recorded groups (including nested) using final cloned elements.
                    RegroupProcessedGroups(doc, subProcessBarWindow);
                    _processedGroups.Clear();
                }

                return true;
            }
            catch (Exception ex)
            {
                // The full exception text is shown and false is returned, and the finally block
                // still rebuilds groups and closes the window.
                MyMsgBox.Show($"Import failed: {ex}");
                return false;
            }
            finally
            {
                // An import stopped early still rebuilds the groups ungrouped in committed chunks.
                try { RegroupProcessedGroups(doc, subProcessBarWindow); } catch { }
                // Clearing and closing are guarded, so an error here cannot replace the method's
                // return value.
                try
                {
                    _processedGroups.Clear();
                    subProcessBarWindow.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Example with interval 25 and total 60: updates happen at counts 1, 25, 50 and 60.
        /// </summary>
        private static bool ShouldUpdateProgress(int current, int total, int interval)
        {
            if (current <= 1) return true;
            if (total > 0 && current >= total) return true;
            return (current % interval) == 0;
        }

        /// <summary>
        /// Example: '12345|67890' gives two ids, while ' 12 | x | ' gives one, because blank and
        /// non-numeric parts are dropped. A cell with no valid part gives an empty list, and the
        /// row is skipped.
        /// </summary>
        private static List<ElementId> ParseElementIds(string cellValues)
        {
            // Sample values/Từ khóa cần parse: "12345|67890".
            var ids = new List<ElementId>();
            foreach (var part in cellValues.Split('|'))
            {
                var cleaned = part.Trim();
                if (string.IsNullOrEmpty(cleaned)) continue;

                // Revit 2024+ uses long based ElementId.
                if (long.TryParse(cleaned, out var idVal))
                {
                    ids.Add(new ElementId(idVal));
                }
            }
            return ids;
        }

        /// <summary>
        /// Builds a lookup from parameter id text to parameter; when two parameters share an id,
        /// the first in the set's iteration order is kept. A null set gives an empty map, which is
        /// how an element without a type is handled.
        /// </summary>
        private static Dictionary<string, Parameter> BuildParameterMap(ParameterSet parameterSet)
        {
            var map = new Dictionary<string, Parameter>();
            if (parameterSet == null) return map;

            foreach (Parameter p in parameterSet)
            {
                var key = GetParameterIdString(p);
                if (!map.ContainsKey(key))
                {
                    map.Add(key, p);
                }
            }

            return map;
        }

        /// <summary>
        /// Instance parameters take priority over type parameters with the same id. A blank id from
        /// row 2 finds nothing, so that column is skipped.
        /// </summary>
        private static Parameter GetParameterById(
            IReadOnlyDictionary<string, Parameter> instanceParametersById,
            IReadOnlyDictionary<string, Parameter> typeParametersById,
            string parameterId)
        {
            if (string.IsNullOrWhiteSpace(parameterId)) return null;

            if (instanceParametersById != null && instanceParametersById.TryGetValue(parameterId, out var instanceParameter))
            {
                return instanceParameter;
            }

            if (typeParametersById != null && typeParametersById.TryGetValue(parameterId, out var typeParameter))
            {
                return typeParameter;
            }
            return null;
        }

        private static string GetParameterIdString(Parameter parameter)
        {
            // Id.Value is the numeric id as a long; built-in parameters have negative ids, so keys
            // can begin with a minus sign.
            return parameter.Id.Value.ToString();
        }

        /// <summary>
        /// Class to hold information about the Revit Dynamic parameters in a view/schedule.
        /// </summary>
        private class ParameterDescriptor
        {
            /// <summary>
            /// All string values are the raw header texts of one column; only TrueDisplay and
            /// UnitTypeId are derived when the descriptor is built.
            /// </summary>
            public string Name { get; set; }
            public string ParameterId { get; set; }
            public string DataType { get; set; }
            public string TypeId { get; set; }
            public string StorageTypeFromSheet { get; set; }
            public string CanModify { get; set; }
            public string UnitId { get; set; }

            public string TrueDisplay { get; set; }
            public ForgeTypeId UnitTypeId { get; set; }
        }


        /// <summary>
        /// Get the true display from the displayValues
        /// </summary>
        private static string GetTrueDisplay(string dataType)
        {
            // 'Yes/No' gives 'Yes', text without '/' is returned whole, and a null data type gives
            // 'True'.
            var parts = dataType?.Split('/') ?? new[] { "True", "False" };
            return parts.Length > 0 ? parts[0] : "True";
        }

        private static ForgeTypeId CreateUnitTypeId(string unitId)
        {
            // Blank or Default gives null. If constructing a ForgeTypeId from the text throws,
            // null is returned as well, so a bad unit does not stop the import.
            if (string.IsNullOrWhiteSpace(unitId) || unitId == "Default")
            {
                return null; // Skip conversion
            }

            try
            {
                // Catch invalid units at import time
                return new ForgeTypeId(unitId);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Rename Element safe
        /// </summary>
        public static string CleanName(string input)
        {
            // Null or empty input is returned unchanged. Each curly quote, angle bracket, question
            // mark, semicolon or tilde becomes an underscore, and then outer spaces are trimmed.
            // Example: ' Type<A> ' gives 'Type_A_'.
            if (string.IsNullOrEmpty(input)) return input;

            var pattern = "[‘’“”<>?;~]";
            var cleaned = Regex.Replace(input, pattern, "_");
            cleaned = cleaned.Trim();
            return cleaned;
        }

        /// <summary>
        /// Ungroup the group (and its parent group) that holds the element so its parameters can be edited.
        /// Returns false when the groups are nested more than 2 levels deep.
        /// </summary>
        private bool HandleAndUngroup(Document doc, Element element)
        {
            // Elements outside any group need no change.
            var groupId = element.GroupId;
            if (groupId == ElementId.InvalidElementId) return true;

            var group = doc.GetElement(groupId) as Group;
            if (group == null) return true;

            var parentGroupId = group.GroupId;
            // A top-level group may still be a second nesting level. If it appears among the
            // members of a group already ungrouped in this import, it was that group's child, so
            // its level is the parent's level plus one. A parent at level 1 puts it at 2, and a
            // third level is refused.
            if (parentGroupId == ElementId.InvalidElementId)
            {
                // The group may be a member of a group that was already ungrouped
                var parentInfo = _processedGroups.Values.FirstOrDefault(g => g.MemberIds.Contains(groupId));
                var parentId = parentInfo?.OriginalGroupId ?? ElementId.InvalidElementId;
                var level = parentInfo != null ? parentInfo.Level + 1 : 1;
                if (level > 2)
                {
                    MyMsgBox.Show("Nested groups are too deep. The system cannot process elements inside groups nested more than 2 levels.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                UngroupSafe(doc, group, parentId, level);
                return true;
            }

            // For a group inside a parent, the parent is ungrouped first, which makes the inner
            // group standalone; the inner group is then ungrouped at level 2 with the parent's id.
            // A parent that itself sits in a group means three levels and is refused.
            var parentGroup = doc.GetElement(parentGroupId) as Group;
            if (parentGroup != null)
            {
                if (parentGroup.GroupId != ElementId.InvalidElementId)
                {
                    MyMsgBox.Show("Nested groups are too deep. The system cannot process elements inside groups nested more than 2 levels.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                UngroupSafe(doc, parentGroup, ElementId.InvalidElementId, 1);
                UngroupSafe(doc, group, parentGroup.Id, 2);
            }
            return true;
        }

        /// <summary>
        /// Ungroup a group once and record its members and type for regrouping
        /// </summary>
        private void UngroupSafe(Document doc, Group group, ElementId parentId, int level)
        {
            // Groups already recorded are skipped, so a parent reached through several inner
            // groups is ungrouped and recorded only once.
            if (group == null || !group.IsValidObject || _processedGroups.ContainsKey(group.Id)) return;

            var groupType = group.GroupType;
            var groupTypeId = groupType?.Id ?? ElementId.InvalidElementId;
            // Any '_old_' suffix is stripped from the name, so the rebuilt type gets the plain
            // name back.
            var groupTypeName = GetCleanGroupTypeName(groupType != null ? groupType.Name : null);
            var originalId = group.Id;
            // UngroupMembers removes the group instance and returns its member ids, which are
            // stored here for rebuilding.
            var memberIds = group.UngroupMembers();
            _processedGroups.Add(originalId, new GroupLanvoroClass(originalId, memberIds, groupTypeId, groupTypeName, parentId, level));
        }

        /// <summary>
        /// Rebuild the ungrouped groups, deepest level first, so nested groups exist before their parents
        /// </summary>
        private void RegroupProcessedGroups(Document doc, SubProcessBarWindow subProcessBarWindow)
        {
            // When nothing was ungrouped, there is nothing to rebuild.
            if (_processedGroups.Count == 0) return;

            // Level 2 groups come first, so their rebuilt ids can be substituted into the member
            // lists of their level 1 parents.
            var orderedGroups = _processedGroups.Values.OrderByDescending(g => g.Level).ToList();
            // Original group id -> new group id
            var newGroupIds = new Dictionary<ElementId, ElementId>();
            // Original group type id -> new group type id
            var newGroupTypeIds = new Dictionary<ElementId, ElementId>();
            // Tracks old types already renamed, so a type shared by several rebuilt groups is
            // renamed only once.
            var renamedOldTypeIds = new HashSet<ElementId>();
            // Group types this import may leave unused: the old types and the types made below.
            var importTypeIds = new HashSet<ElementId>(orderedGroups.Select(g => g.GroupTypeId));
            var totalGroups = orderedGroups.Count;
            var groupCounter = 0;

            subProcessBarWindow.Dispatcher.Invoke(() =>
            {
                subProcessBarWindow.SubProgressBar.Maximum = totalGroups > 0 ? totalGroups : 1;
                subProcessBarWindow.MainProgressText.Text = "Regrouping elements...";
            }, DispatcherPriority.Background);

            // All groups are rebuilt in one transaction with the same failure preprocessor as the
            // import chunks. An error on one group is logged, and the remaining groups are still
            // processed.
            using (var regroupTrans = new Transaction(doc, "Regroup chunk"))
            {
                var fho = regroupTrans.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new Others.DeleteWarningSuper());
                regroupTrans.SetFailureHandlingOptions(fho);
                regroupTrans.Start();

                foreach (var gInfo in orderedGroups)
                {
                    groupCounter++;
                    if (ShouldUpdateProgress(groupCounter, totalGroups, 5))
                    {
                        subProcessBarWindow.Dispatcher.Invoke(() =>
                        {
                            var progressPercent = totalGroups > 0
                                ? Math.Round((double)groupCounter / totalGroups * 100)
                                : 100;
                            subProcessBarWindow.SubProgressText.Text = $"{progressPercent}% | Group: {gInfo.GroupTypeName}";
                            subProcessBarWindow.SubProgressBar.Value = groupCounter;
                        }, DispatcherPriority.Background);
                    }

                    try
                    {
                        // A group whose ungrouping was rolled back with its chunk still exists.
                        if (doc.GetElement(gInfo.OriginalGroupId) != null) continue;

                        var memberIds = new List<ElementId>();
                        // Example: a parent recorded members A, B and inner group G, and G was
                        // rebuilt as G2, so the new list is A, B, G2. Members deleted since
                        // ungrouping are dropped.
                        foreach (var memberId in gInfo.MemberIds)
                        {
                            // A nested group was rebuilt with a new id
                            if (newGroupIds.TryGetValue(memberId, out var newMemberId))
                            {
                                memberIds.Add(newMemberId);
                            }
                            else if (doc.GetElement(memberId) != null)
                            {
                                memberIds.Add(memberId);
                            }
                        }

                        // With no surviving members, no group is created and the original type is
                        // not renamed.
                        if (memberIds.Count == 0) continue;

                        // The old type is renamed first, so the new group's type can take the
                        // original name without a clash.
                        FreeOriginalGroupTypeName(doc, gInfo, renamedOldTypeIds);
                        var newGroup = doc.Create.NewGroup(memberIds);
                        // The type Revit gives the new group is added to the candidates. If the
                        // group is then switched to a shared type below, that fresh type is left
                        // unused and is deleted afterwards.
                        importTypeIds.Add(newGroup.GetTypeId());
                        newGroupIds[gInfo.OriginalGroupId] = newGroup.Id;

                        // The first rebuilt group of an original type names its new type after the
                        // original, and that type becomes the shared one. Later groups of the same
                        // original type are switched to it. If switching fails, the group's own
                        // type gets a unique '_import_' name instead.
                        if (newGroupTypeIds.TryGetValue(gInfo.GroupTypeId, out var sharedTypeId))
                        {
                            try
                            {
                                newGroup.ChangeTypeId(sharedTypeId);
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine("Could not share GroupType '" + gInfo.GroupTypeName + "': " + ex.Message);
                                TryRenameGroupType(newGroup.GroupType, BuildUniqueGroupTypeName(gInfo.GroupTypeName));
                            }
                        }
                        else
                        {
                            TryRenameGroupType(newGroup.GroupType, gInfo.GroupTypeName);
                            newGroupTypeIds[gInfo.GroupTypeId] = newGroup.GroupType.Id;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Failed to regroup '{gInfo.GroupTypeName}' ({gInfo.OriginalGroupId}): {ex.Message}");
                    }
                }

                regroupTrans.Commit();
                // This runs after the commit. It deletes those of this import's group types that no
                // placed group uses, such as the renamed "_old_" types; other types are kept.
                DeleteEmptyGroupTypes(doc, importTypeIds);
            }
        }

        /// <summary>
        /// Delete the given group types that no group uses anymore
        /// </summary>
        private void DeleteEmptyGroupTypes(Document doc, ICollection<ElementId> candidateTypeIds)
        {
            // Only types that are in the candidate set and used by no placed group are deleted;
            // all other group types in the document are kept. A failure is logged, and whatever
            // the transaction holds is still committed.
            using (var trans = new Transaction(doc, "Remove unused Group Types"))
            {
                trans.Start();
                try
                {
                    // Used type ids are gathered from every group instance in the document, after
                    // the regroup commit.
                    var usedTypeIds = new HashSet<ElementId>(
                        new FilteredElementCollector(doc)
                            .OfClass(typeof(Group))
                            .Cast<Group>()
                            .Select(g => g.GetTypeId()));

                    var groupTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(GroupType))
                        .Cast<GroupType>()
                        .ToList();

                    var toDelete = new List<ElementId>();
                    foreach (var groupType in groupTypes)
                    {
                        if (!usedTypeIds.Contains(groupType.Id) && candidateTypeIds.Contains(groupType.Id))
                        {
                            toDelete.Add(groupType.Id);
                        }
                    }

                    if (toDelete.Count > 0)
                    {
                        doc.Delete(toDelete);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Lỗi khi xóa GroupType rỗng: " + ex.Message);
                }

                if (trans.GetStatus() == TransactionStatus.Started)
                {
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Rename the original group type so the new group type can take its name
        /// </summary>
        private void FreeOriginalGroupTypeName(Document doc, GroupLanvoroClass gInfo, HashSet<ElementId> renamedOldTypeIds)
        {
            // Types with an invalid id, or already renamed during this regroup, are skipped.
            if (gInfo.GroupTypeId == ElementId.InvalidElementId || renamedOldTypeIds.Contains(gInfo.GroupTypeId)) return;

            var oldType = doc.GetElement(gInfo.GroupTypeId) as GroupType;
            if (oldType == null || !oldType.IsValidObject) return;

            try
            {
                // Example: an original type 'Kitchen' becomes 'Kitchen_old_' followed by four
                // characters from a new GUID, which frees the name 'Kitchen'. A refused rename is
                // only logged.
                oldType.Name = BuildOldGroupTypeName(gInfo.GroupTypeName);
                renamedOldTypeIds.Add(gInfo.GroupTypeId);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Could not rename old GroupType '" + gInfo.GroupTypeName + "': " + ex.Message);
            }
        }

        private static void TryRenameGroupType(GroupType groupType, string name)
        {
            // Null or invalid types and blank names are ignored; a rename that throws is only
            // logged, and the type keeps its current name.
            if (groupType == null || !groupType.IsValidObject || string.IsNullOrWhiteSpace(name)) return;

            try
            {
                groupType.Name = name;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Could not rename new GroupType to '" + name + "': " + ex.Message);
            }
        }

        private static string GetCleanGroupTypeName(string name)
        {
            // A blank name gives 'Group'. Everything from the first '_old_' onward is cut, so
            // 'Kitchen_old_1a2b' gives 'Kitchen'. A name starting with '_old_' is kept whole,
            // because the index must be above 0.
            if (string.IsNullOrWhiteSpace(name)) return "Group";

            var index = name.IndexOf("_old_", StringComparison.Ordinal);
            return index > 0 ? name.Substring(0, index) : name;
        }

        private static string BuildOldGroupTypeName(string originalName)
        {
            // The suffix uses the first four hex digits of a new GUID, so the generated names
            // differ from run to run.
            return GetCleanGroupTypeName(originalName) + "_old_" + Guid.NewGuid().ToString().Substring(0, 4);
        }

        private static string BuildUniqueGroupTypeName(string originalName)
        {
            // Same scheme with '_import_', used when a rebuilt group cannot be switched to the
            // shared new type.
            return GetCleanGroupTypeName(originalName) + "_import_" + Guid.NewGuid().ToString().Substring(0, 4);
        }

        /// <summary>
        /// Extract the first number of a text (accepts ',' or '.' as decimal separator)
        /// </summary>
        private bool TryParseNumber(string text, out double value)
        {
            // value is 0 whenever false is returned.
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Only the first number in the text is used, and a comma is read as a decimal point.
            // Example: '1,250 mm' matches '1,250', becomes '1.250' and parses to 1.25, while '-3.5
            // m' gives -3.5. Text without digits returns false.
            var match = NumberRegex.Match(text);
            if (!match.Success) return false;

            var normalized = match.Value.Replace(',', '.');
            return double.TryParse(normalized,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// The pattern is an optional minus, digits, at most one separator, then optional digits.
        /// '12.' matches and parses to 12, and a second separator ends the match, so '1.234.5'
        /// yields 1.234.
        /// </summary>
        private static readonly Regex NumberRegex =
            new Regex(@"-?\d+[.,]?\d*", RegexOptions.Compiled);

        /// <summary>
        /// Information about an ungrouped group, used to regroup its members later
        /// </summary>
        private class GroupLanvoroClass
        {
            /// <summary>
            /// MemberIds are the ids returned by UngroupMembers. Level is 1 for a top-level group
            /// and 2 for a group inside one. The regroup links children to parents through
            /// MemberIds.
            /// </summary>
            public ElementId OriginalGroupId { get; }
            public ICollection<ElementId> MemberIds { get; }
            public ElementId GroupTypeId { get; }
            public string GroupTypeName { get; }
            public ElementId ParentGroupId { get; set; }
            public int Level { get; }

            public GroupLanvoroClass(ElementId originalId, ICollection<ElementId> memberIds, ElementId groupTypeId,
                string groupTypeName, ElementId parentId, int level)
            {
                OriginalGroupId = originalId;
                MemberIds = memberIds;
                GroupTypeId = groupTypeId;
                GroupTypeName = groupTypeName;
                ParentGroupId = parentId;
                Level = level;
            }
        }
    }
}
