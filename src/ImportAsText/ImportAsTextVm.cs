/*
 * Imports an Excel workbook into Revit as schedules that reproduce each sheet's visible grid,
 * text, formatting, pictures and merged cells. BrowseExcelPath must run first: it picks the file,
 * copies it if it is locked, and lists its sheet names. ImportExcel then sends each chosen sheet
 * through ImportEachExcel. That method measures the sheet, keeps only visible rows and columns,
 * and gets or creates a schedule inside one transaction. It then fills the schedule's header
 * section cell by cell. The three import options can be saved to and loaded from a JSON file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using Microsoft.Win32;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Others;
using Newtonsoft.Json;
using System.Windows;
using LanvoRo.Localization;
using LanvoRo.ThisApp;
using LanvoRo.WPF;

namespace LanvoRo.ImportAsText
{
    /// <summary>
    /// View model for the import dialog; the bound properties at the end of the class drive
    /// ImportExcel and are persisted by WriteJson and ReadJson.
    /// </summary>
    public class ImportAsTextVm : ViewModelBase
    {
        /// <summary>
        /// Used to switch the active view to the imported schedule and to reach the active
        /// document.
        /// </summary>
        private readonly UIDocument _uiDoc;
        /// <summary>
        /// Document that receives the schedules and image types; it is taken once from the active
        /// UI document in the constructor.
        /// </summary>
        public Document Doc;
        /// <summary>
        /// Path read by ImportExcel. It is set by BrowseExcelPath, or by EnsureFileNotInUse when
        /// the chosen file had to be copied.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Categories tried in this order by GetOrCreateViewSchedule when it creates a key
        /// schedule.
        /// </summary>
        public List<Category> CategoryList { get; set; } = new List<Category>();

        /// <summary>
        /// Names of CategoryList in the same order, used as display items.
        /// </summary>
        public List<string> Cats { get; set; } = new List<string>();
        private string _scheduleName;
        /// <summary>
        /// Sheet names of the last browsed workbook, replaced through the WorkSheetName setter.
        /// </summary>
        private List<string> _workSheetName = new List<string>();
        private string _seSheet;

        /// <summary>
        /// Reads the categories straight away, so the dialog has its lists before any file is
        /// chosen.
        /// </summary>
        public ImportAsTextVm(UIApplication uiapp)
        {
            _uiDoc = uiapp.ActiveUIDocument;
            Doc = _uiDoc.Document;
            InitCategories();
        }

        /// <summary>
        /// Keeps only categories that allow bound parameters, sorted by name. SeCat gets the first
        /// name, or null when the document has none.
        /// </summary>
        private void InitCategories()
        {
            CategoryList = Doc.Settings.Categories.Cast<Category>()
                .Where(c => c.AllowsBoundParameters)
                .OrderBy(c => c.Name)
                .ToList();
            Cats = CategoryList.Select(c => c.Name).ToList();
            SeCat = Cats.FirstOrDefault();
        }

        /// <summary>
        /// Returns true only when at least one schedule was made and activated. ImportExcel needs
        /// _filePath set by BrowseExcelPath first, because the FileInfo and the stream are created
        /// before the try block, so a failure there reaches the caller and is not shown in the
        /// error dialog.
        /// </summary>
        public bool ImportExcel()
        {
            var fileInfo = new FileInfo(_filePath);
            // FileShare.ReadWrite lets the workbook be read while another program still holds it
            // open for writing.
            using (var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var workbook = new XLWorkbook(stream))
            {
                try
                {
                    List<ViewSchedule> viewSchedules = new List<ViewSchedule>();
                    // In all-worksheets mode, a sheet that fails is reported and skipped, and the
                    // loop goes on. In single-sheet mode, a failure returns false at once.
                    if (AllWorksheets)
                    {
                        var worksheets = workbook.Worksheets;
                        string mess = string.Format(
                            TranslationManager.Translate("Msg_ImportAllWorksheets", "Import all {0} Excel worksheets?"),
                            worksheets.Count);
                        // Any answer other than Yes cancels before anything is written to the
                        // document.
                        var result = MyMsgBox.Show(mess, string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (result != MessageBoxResult.Yes) return false;
                        foreach (var worksheet in worksheets)
                        {
                            // Each sheet's cleaned name becomes its schedule name. Two sheets that
                            // clean to the same text therefore target the same schedule, and the
                            // second import overwrites the first without asking.
                            var name = SanitizeName(worksheet.Name);
                            bool success = ImportEachExcel(worksheet, name, viewSchedules);

                            if (!success)
                            {
                                MyMsgBox.Show("Unable to import " + worksheet.Name, "LanvoRo Notification!",
                                    MessageBoxButton.OK, MessageBoxImage.None);
                            }
                        }
                    }
                    else
                    {
                        // In single-sheet mode the schedule name comes from the editable
                        // ScheduleName, but the data comes from the sheet selected in SeSheet.
                        var name = SanitizeName(ScheduleName);
                        var worksheet = workbook.Worksheet(SeSheet);
                        
                        bool success = ImportEachExcel(worksheet, name, viewSchedules);
                        if (!success)
                        {
                            return false;
                        }
                    }

                    // Opens the first schedule in the list, which is the first sheet that imported
                    // successfully.
                    _uiDoc.ActiveView = viewSchedules.First();
                   
                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions from the import steps, the Revit API included, end up here. The
                    // method then reports false without rethrowing.
                    TaskDialog.Show("Import Error", "Đã xảy ra lỗi khi Import Excel: " + ex.Message);
                    return false;
                }
            }
        }


        /// <summary>
        /// Builds one schedule from one sheet and appends it to viewSchedules only after its
        /// transaction commits. It measures the range, filters out hidden columns and rows, sizes
        /// the schedule, and fills it, in that order, because the fill indexes the header by the
        /// positions in the visible lists.
        /// </summary>
        private bool ImportEachExcel(IXLWorksheet worksheet, string scheduleName, List<ViewSchedule> viewSchedules)
        {
            int firstRow, firstColumn, lastRow, lastColumn;


            // Only a thrown exception during measuring gives false here; an empty sheet still
            // yields a 1×1 range.
            if (!TryGetWorksheetSize(worksheet, out firstRow, out firstColumn, out lastRow, out lastColumn))
            {
                return false;
            } // 2. Lọc các cột hiển thị

            List<int> visibleCols;
            List<double> colWidths;
            // visibleCols and colWidths are parallel lists: entry i is the Excel column number and
            // the width in feet of schedule column i.
            GetVisibleColumns(worksheet, firstColumn, lastColumn, out visibleCols, out colWidths);

            List<int> visibleRows;
            List<double> rowHeights;
            GetVisibleRows(worksheet, firstRow, lastRow, out visibleRows, out rowHeights);


            int visibleRowCount = visibleRows.Count;
            int visibleColumnCount = visibleCols.Count;


            // Schedule creation, resizing, cell filling and image loading all change the document,
            // so they share this one transaction.
            Transaction transaction = new Transaction(Doc, "Import Excel");
            try
            {
                transaction.Start();

                var viewSchedule =
                    GetOrCreateViewSchedule(scheduleName, visibleRowCount, visibleColumnCount, colWidths, rowHeights);

                // A null schedule means the user declined to overwrite, no category accepted a key
                // schedule, or resizing failed. Rolling back discards any partial changes.
                if (viewSchedule == null)
                {
                    transaction.RollBack();
                    return false;
                }

                // Runs after the resize, so every index from 0 to Count-1 of the visible lists
                // already exists in the header section.
                FillScheduleCells(viewSchedule, worksheet, visibleRows, visibleCols);
                transaction.Commit();

                viewSchedules.Add(viewSchedule);
                return true;
            }
            finally
            {
                // Runs on every path. When an exception is thrown before Commit, it still
                // propagates to ImportExcel after the transaction is disposed.
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Turns an Excel column width into feet. The width is first turned into pixels at 7 per
        /// unit plus 5 of padding, then into inches at 96 pixels each, then into feet, and finally
        /// scaled. For example, 8.43 gives 64.01 px, about 0.6668 in, about 0.05556 ft, and about
        /// 0.0611 ft after the 1.1 factor. Zero or negative widths give 0.
        /// </summary>
        private double ConvertWidthToFeet(double excelColumnWidth, double scaleFactor = 1.1)
        {
            if (excelColumnWidth <= 0) return 0;

            double pixels = excelColumnWidth * 7.0 + 5;
            double inches = pixels / 96.0;
            double feet = (inches / 12.0);
            return (feet) * scaleFactor;
        }

        // 2. HÀM CHUYỂN ĐỔI CHIỀU CAO
        private double ConvertRowHeightToFeet(double rowHeight)
        {
            // Excel row heights are in points. For example, 15 pt gives about 0.2083 in, or about
            // 0.01736 ft.
            double points = rowHeight;
            double inches = points / 72.0; // 72 Point = 1 Inch
            double feet = inches / 12.0;
            return feet;
        }

        /// <summary>
        /// Produces the 1-based Excel range to import. The start row and column stay at 1 unless a
        /// print area is used.
        /// </summary>
        private bool TryGetWorksheetSize(IXLWorksheet worksheet, out int firstRow, out int firstCol, out int lastRow,
            out int lastCol)
        {
            // Gán giá trị mặc định ban đầu
            firstRow = 1;
            // These defaults make an empty sheet without pictures come out as the single cell A1.
            firstCol = 1;
            lastRow = 1;
            lastCol = 1;

            try
            {
                // BƯỚC 1: ƯU TIÊN PRINT AREA
                if (PrintArea)
                {
                    // Print areas are used only when the PrintArea option is on and the sheet
                    // defines at least one; otherwise the used-cell rules below apply.
                    var printAreas = worksheet.PageSetup.PrintAreas;

                    if (printAreas != null && printAreas.Any())
                    {
                        // Khởi tạo lại giá trị để tìm Min/Max chính xác
                        firstRow = int.MaxValue;
                        // The first row and column start at int.MaxValue so the first area always
                        // replaces them with its own values.
                        firstCol = int.MaxValue;
                        lastRow = 1;
                        lastCol = 1;

                        // The result is the bounding box of all areas. For example, A1:C10 and
                        // E5:F20 give rows 1 to 20 and columns 1 to 6, including the gap between
                        // them.
                        foreach (var area in printAreas)
                        {
                            // Lấy Index (ClosedXML dùng 1-based giống Excel)
                            int aFirstRow = area.FirstRow().RowNumber();
                            int aLastRow = area.LastRow().RowNumber();
                            int aFirstCol = area.FirstColumn().ColumnNumber();
                            int aLastCol = area.LastColumn().ColumnNumber();

                            // Tìm tọa độ bao quát nhất (Min/Max)
                            if (aFirstRow < firstRow) firstRow = aFirstRow;
                            if (aFirstCol < firstCol) firstCol = aFirstCol;
                            if (aLastRow > lastRow) lastRow = aLastRow;
                            if (aLastCol > lastCol) lastCol = aLastCol;
                        }

                        // QUAN TRỌNG: Trả về ngay lập tức, bỏ qua việc tìm LastCellUsed
                        return true;
                    }
                }

                // BƯỚC 2: XỬ LÝ KHI CHƯA ĐẶT PRINT AREA (Logic mặc định + Vẽ hình)
                {
                    // Tìm Cell dữ liệu đã nhập cuối cùng
                    var lastCellUsed = worksheet.LastCellUsed();
                    // LastCellUsed gives the bottom-right of the used range. The start stays at
                    // row 1 and column 1, so empty leading rows and columns are still imported.
                    if (lastCellUsed != null)
                    {
                        lastRow = lastCellUsed.Address.RowNumber;
                        lastCol = lastCellUsed.Address.ColumnNumber;
                    }

                    // KIỂM TRA HÌNH ẢNH (Pictures)
                    if (worksheet.Pictures.Any())
                    {
                        // Only each picture's top-left cell extends the range. That is the same
                        // cell where FillScheduleCells inserts the image, so a picture in a row or
                        // column past the used data is still reached.
                        foreach (var pic in worksheet.Pictures)
                        {
                            // Lấy vị trí góc trên trái của hình
                            int picRow = pic.TopLeftCell.Address.RowNumber;
                            int picCol = pic.TopLeftCell.Address.ColumnNumber;

                            // Mở rộng vùng lấy lớn nhất giữa Chữ và Hình
                            if (picRow > lastRow) lastRow = picRow;
                            if (picCol > lastCol) lastCol = picCol;
                        }
                    }
                }

                return true;
            }
            catch
            {
                // Any failure while reading the sheet becomes false, and ImportEachExcel then
                // skips the sheet.
                return false;
            }
        }

        // === Hàm 2: Lọc cột hiển thị ===
        private void GetVisibleColumns(
            IXLWorksheet worksheet,
            int firstColumn,
            int lastColumn,
            out List<int> visibleCols,
            out List<double> colWidths)
        {
            // Hidden columns are dropped here, so schedule column i maps to visibleCols[i] and not
            // to Excel column firstColumn+i.
            visibleCols = new List<int>();
            colWidths = new List<double>();

            for (int col = firstColumn; col <= lastColumn; col++)
            {
                if (!worksheet.Column(col).IsHidden)
                {
                    visibleCols.Add(col);
                    colWidths.Add(ConvertWidthToFeet(worksheet.Column(col).Width));
                }
            }
        }


        /// <summary>
        /// Same as GetVisibleColumns but for rows. Heights come from ConvertRowHeightToFeet, and
        /// visibleRows[i] is the Excel row shown in schedule row i.
        /// </summary>
        private void GetVisibleRows(
            IXLWorksheet worksheet,
            int firstRow,
            int lastRow,
            out List<int> visibleRows,
            out List<double> rowHeights)
        {
            visibleRows = new List<int>();
            rowHeights = new List<double>();

            for (int row = firstRow; row <= lastRow; row++)
            {
                if (!worksheet.Row(row).IsHidden)
                {
                    visibleRows.Add(row);
                    rowHeights.Add(ConvertRowHeightToFeet(worksheet.Row(row).Height));
                }
            }
        }

        // Hàm lấy Schedule có sẵn hoặc tạo mới
        private ViewSchedule GetOrCreateViewSchedule(
            string scheduleName,
            int rowCount,
            int columnCount,
            List<double> columnWidths,
            List<double>
                rowHeights)
        {
            // Matches the name exactly across all schedules in the document, so a schedule of any
            // kind with that name is reused and resized.
            var viewSchedule = new FilteredElementCollector(Doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(s => s.Name == scheduleName);

            if (viewSchedule != null)
            {
                // Only single-sheet mode asks before overwriting; in all-worksheets mode an
                // existing schedule is overwritten without a prompt.
                if (!AllWorksheets)
                {
                    var result = MyMsgBox.Show($"The table named '{scheduleName}' already exists in the project.\n\nDo you want to overwrite?",
                        string.Empty, MessageBoxButton.YesNo, MessageBoxImage.None);
                    if (result == MessageBoxResult.No)
                        return null;
                }

                try
                {
                    // The column count goes first here, which matches the parameter order of
                    // AdjustExistingSchedule.
                    AdjustExistingSchedule(viewSchedule, columnCount, rowCount, columnWidths, rowHeights);
                    return viewSchedule;
                }
                catch (Exception ex)
                {
                    MyMsgBox.Show(viewSchedule.Name + ": " + ex.Message, "LanvoRo Notification!",
                        MessageBoxButton.OK, MessageBoxImage.None);
                    // Its name stays taken, so no new schedule can be made in its place.
                    return null;
                }
            }

            // Tries each category in CategoryList order until Revit returns a key schedule. A
            // category that throws is reported and the next one is tried, so several messages may
            // appear before one succeeds.
            foreach (var category in CategoryList)
            {
                try
                {
                    viewSchedule = ViewSchedule.CreateKeySchedule(Doc, category.Id);
                    if (viewSchedule != null)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    MyMsgBox.Show(e.Message, "LanvoRo Notification!",
                        MessageBoxButton.OK, MessageBoxImage.None);
                }
            }

            // Null here means no category produced a key schedule.
            if (viewSchedule == null) return null;
            // The name is set before the header is built. An existing schedule with this name was
            // handled above, so this name is not already taken.
            viewSchedule.Name = scheduleName;
            AdjustKeySchedule(viewSchedule, rowCount, columnCount, columnWidths, rowHeights);
            return viewSchedule;
        }

        // Hàm điều chỉnh Schedule có sẵn
        private void AdjustExistingSchedule(ViewSchedule viewSchedule, int nCol, int nRow, List<double> columnWidths,
            List<double> rowHeights)
        {
            // The header section holds the imported grid. The body section only gets its width
            // set, so it spans the same total width as the header.
            var headerData = viewSchedule.GetTableData().GetSectionData(SectionType.Header);
            var bodyData = viewSchedule.GetTableData().GetSectionData(SectionType.Body);

            // New rows are inserted at the top, which pushes old rows down. The loop below then
            // drops everything from index nRow on. For example, with 3 old rows and nRow = 5,
            // there are 8 rows after inserting, indices 7, 6 and 5 are removed, and only the 5 new
            // rows remain.
            for (var i = 0; i < nRow; i++)
            {
                headerData.InsertRow(i);
            }

            // The deletion runs from the bottom up, so removing a row never shifts an index that
            // is still to be visited.
            var rowCount = headerData.NumberOfRows;
            for (var i = rowCount - 1; i >= nRow; i--)
            {
                headerData.RemoveRow(i);
            }

            // Columns are added or removed only at the right-hand end; the columns that are kept
            // get their new widths in the loop below.
            if (nCol > headerData.NumberOfColumns)
            {
                for (var i = headerData.NumberOfColumns; i < nCol; ++i)
                {
                    headerData.InsertColumn(i);
                }
            }
            else if (nCol < headerData.NumberOfColumns)
            {
                for (var i = headerData.NumberOfColumns - 1; i >= nCol; --i)
                {
                    headerData.RemoveColumn(i);
                }
            }

            // The body's single column is given the sum of the header widths, so the two sections
            // line up.
            var totalWidth = columnWidths.Sum();
            bodyData.SetColumnWidth(bodyData.FirstColumnNumber, totalWidth);
            for (var i = 0; i < nCol; i++)
            {
                headerData.SetColumnWidth(i, columnWidths[i]);
            }

            // set chiều cao dòng
            for (var i = 0; i < nRow; i++)
            {
                headerData.SetRowHeight(i, rowHeights[i]);
            }
        }

        /// <summary>
        /// Shapes a newly created key schedule: it adds the key-name field with two filters, hides
        /// the column headings, and builds an nRow × nCol header grid. The row count comes first
        /// here, unlike AdjustExistingSchedule.
        /// </summary>
        private void AdjustKeySchedule(ViewSchedule sched, int nRow, int nCol,
            List<double> colWidths, List<double> rowHeights)
        {
            // Tìm và add 'Key Name' vào 'Key Schedule'
            var keyNameParamID = new ElementId(BuiltInParameter.INVALID);
            // Stays null if no schedulable field has the INVALID parameter id, and then no filters
            // are added.
            ScheduleFieldId scheduleFieldId = null;
            var schedulableFields = sched.Definition.GetSchedulableFields();
            foreach (var sf in schedulableFields)
            {
                var param_id = sf.ParameterId;
                if (param_id == keyNameParamID)
                {
                    var field = sched.Definition.AddField(sf);
                    scheduleFieldId = field.FieldId;
                    break;
                }
            }

            // Both Equal filters go on the same key-name field, and only when that field was
            // actually added.
            if (sched.Definition.GetFieldCount() > 0 && scheduleFieldId != null)
            {
                var filter1 = new ScheduleFilter(scheduleFieldId, ScheduleFilterType.Equal, "LanvoRo");
                var filter2 = new ScheduleFilter(scheduleFieldId, ScheduleFilterType.Equal, "JANE ROE");
                sched.Definition.AddFilter(filter1);
                sched.Definition.AddFilter(filter2);
            }

            var def = sched.Definition;

            //Không titles
            def.ShowHeaders = false;

            // Column widths are set here as they are in AdjustExistingSchedule, so a new and an
            // overwritten schedule get the same width layout.
            var bodyData = sched.GetTableData().GetSectionData(SectionType.Body);
            var headerData = sched.GetTableData().GetSectionData(SectionType.Header);

            // The sum gives the body's one column the full width of the header grid.
            var totalWidth = colWidths.Sum();
            bodyData.SetColumnWidth(bodyData.FirstColumnNumber, totalWidth);

            // Inserting starts at index 1, leaving column 0 in place, so the header ends with nCol
            // columns when it starts with one.
            for (int i = 1; i < nCol; i++)
            {
                headerData.InsertColumn(i);
            }

            // SET CHIỀU RỘNG CỘT DÒNG
            for (int i = 0; i < nCol; i++)
            {
                headerData.SetColumnWidth(i, colWidths[i]);
            }

            // Each row is inserted at index i and sized at once. Rows that were already in the
            // header are pushed down past the new ones.
            for (int i = 0; i < nRow; i++)
            {
                headerData.InsertRow(i);
                headerData.SetRowHeight(i, rowHeights[i]);
            }

            // After nRow inserts, the first row that was already there sits at index nRow.
            // Removing it leaves exactly nRow imported rows when the section started with one row.
            headerData.RemoveRow(nRow);
        }


        // Hàm điền ô
        private void FillScheduleCells(ViewSchedule viewSchedule, IXLWorksheet worksheet, List<int> visibleRows,
            List<int> visibleCols)
        {
            // The line style id is looked up once per sheet rather than once per cell.
            var headerData = viewSchedule.GetTableData().GetSectionData(SectionType.Header);
            ElementId defaultLineStyleId = GetLineStyleIdByName(Doc);

            // === Vòng lặp tạo nội dung Cell ===
            for (var revitRow = 0; revitRow < visibleRows.Count; revitRow++)
            {
                // revitRow and revitCol are positions in the visible lists; excelRow and excelCol
                // are the Excel numbers behind them.
                var excelRow = visibleRows[revitRow];
                for (var revitCol = 0; revitCol < visibleCols.Count; revitCol++)
                {
                    var excelCol = visibleCols[revitCol];
                    // Each cell has its own try block, so one failing cell shows a message and the
                    // rest of the grid is still filled.
                    try
                    {
                        var cell = worksheet.Cell(excelRow, excelCol);
                        var text = cell.GetFormattedString();

                        // --- 1. TẠO DỮ LIỆU (TEXT & IMAGE) ---
                        headerData.SetCellText(revitRow, revitCol, text);
                        ApplyCellFormatting(headerData, revitRow, revitCol, cell, defaultLineStyleId);

                        // Giả sử visibleRows chứa index của Excel row (bắt đầu từ 1 hoặc tùy lib)
                        // visibleCols chứa index của Excel column
                        var picture = worksheet.Pictures.FirstOrDefault(p =>
                            p.TopLeftCell.Address.RowNumber == excelRow &&
                            p.TopLeftCell.Address.ColumnNumber == excelCol);

                        // Every cell scans the whole picture list. A picture is placed only in the
                        // cell that holds its top-left anchor, so one whose anchor row or column
                        // is hidden is not imported.
                        if (picture != null)
                        {
                            // ImageType.Create changes the document, so this relies on the open
                            // transaction in ImportEachExcel.
                            var imageTypeId = GetImageFromExcelAndLoadToRevit(picture);
                            if (imageTypeId != ElementId.InvalidElementId)
                            {
                                headerData.InsertImage(revitRow, revitCol, imageTypeId);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The message uses the Excel address, for example B7, so the user can find
                        // the cell in the workbook.
                        MyMsgBox.Show(worksheet.Cell(excelRow, excelCol).Address + ": " + e.Message,
                            "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }
            }

            // === XỬ LÝ MERGE CELLS (PHƯƠNG ÁN 1: CHỐT CHẶN CUỐI CÙNG) ===
            ApplyMergedCells(headerData, worksheet, visibleRows, visibleCols);
        }

        // Hàm định dang thuộc tính font chữ, auto hight, bgcolor,....
        private void ApplyCellFormatting(TableSectionData headerData, int revitRow, int revitCol, IXLCell excelCell,
            ElementId lineStyleId)
        {
            // The style is read from the cell, changed, and written back at the end. The override
            // flags must be stored on the style before SetCellStyle, or Revit keeps the inherited
            // values.
            var tableCellStyle = headerData.GetTableCellStyle(revitRow, revitCol);
            var tableCellStyleOverride = tableCellStyle.GetCellStyleOverrideOptions();

            var style = excelCell.Style;

            // FONT
            tableCellStyle.IsFontBold = style.Font.Bold;
            // Bold, italic and underline are always marked as overridden, so a plain Excel cell
            // actively clears any bold or italic the schedule inherits.
            tableCellStyleOverride.Bold = true;

            tableCellStyle.IsFontItalic = style.Font.Italic;
            tableCellStyleOverride.Italics = true;

            tableCellStyle.IsFontUnderline = style.Font.Underline != XLFontUnderlineValues.None;
            tableCellStyleOverride.Underline = true;

            // The font name and size are overridden only when Excel gives a usable value;
            // otherwise the schedule default stays.
            if (!string.IsNullOrEmpty(style.Font.FontName))
            {
                tableCellStyle.FontName = style.Font.FontName;
                tableCellStyleOverride.Font = true;
            }

            if (style.Font.FontSize > 0)
            {
                tableCellStyle.TextSize = style.Font.FontSize;
                tableCellStyleOverride.FontSize = true;
            }


            //TEXT COLOR
            ChangeCellColor(style, excelCell, tableCellStyle, tableCellStyleOverride);

            // CĂN CHỈNH
            switch (style.Alignment.Horizontal)
            {
                // Only Center and Right map directly. Left and every other Excel value, such as
                // General, Justify or Fill, become Left.
                case XLAlignmentHorizontalValues.Center:
                    tableCellStyle.FontHorizontalAlignment = HorizontalAlignmentStyle.Center;
                    break;
                case XLAlignmentHorizontalValues.Right:
                    tableCellStyle.FontHorizontalAlignment = HorizontalAlignmentStyle.Right;
                    break;
                case XLAlignmentHorizontalValues.Left:
                default:
                    tableCellStyle.FontHorizontalAlignment =
                        HorizontalAlignmentStyle.Left;
                    break;
            }

            // The alignment override is set on every path of the switch, because the default
            // branch also assigns an alignment.
            tableCellStyleOverride.HorizontalAlignment = true;

            switch (style.Alignment.Vertical)
            {
                case XLAlignmentVerticalValues.Center:
                    tableCellStyle.FontVerticalAlignment = VerticalAlignmentStyle.Middle;
                    break;
                case XLAlignmentVerticalValues.Bottom:
                    tableCellStyle.FontVerticalAlignment = VerticalAlignmentStyle.Bottom;
                    break;
                case XLAlignmentVerticalValues.Top:

                // Top and any other vertical value, such as Justify or Distributed, become Top.
                // Excel Center maps to Revit Middle.
                default:
                    tableCellStyle.FontVerticalAlignment =
                        VerticalAlignmentStyle.Top;
                    break;
            }


            tableCellStyleOverride.VerticalAlignment = true;

            // Colour overrides from ChangeCellColor were written into this same options object
            // earlier, so they are stored by this call too.
            tableCellStyle.SetCellStyleOverrideOptions(tableCellStyleOverride);


            headerData.SetCellStyle(revitRow, revitCol, tableCellStyle);
        }

        // Lấy nét vẽ cho viền ngoài cùng
        private ElementId GetLineStyleIdByName(Document doc, string lineStyleName = "<Thin Lines>")
        {
            // Searches the subcategories of the Lines category for an exact name match and returns
            // the projection graphics style of that line style.
            var linesCategory = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
            if (linesCategory != null)
            {
                foreach (Category subCategory in linesCategory.SubCategories)
                {
                    if (subCategory.Name == lineStyleName)
                    {
                        var graphicsStyle = subCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
                        return graphicsStyle.Id;
                    }
                }
            }

            // No match, or no Lines category, gives InvalidElementId.
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Converts an Excel colour to a Revit colour. It returns null for a missing, empty or
        /// fully transparent colour, so the caller leaves that property unchanged.
        /// </summary>
        private Color GetRevitColor(XLColor xlColor, XLWorkbook workbook)
        {
            if (xlColor == null || !xlColor.HasValue) return null;

            byte r = 0, g = 0, b = 0, a = 255;
            // Theme colours are first resolved through the workbook's theme, and their tint then
            // shifts the base colour toward black or white.
            if (xlColor.ColorType == XLColorType.Theme)
            {
                var themeColor = workbook.Theme.ResolveThemeColor(xlColor.ThemeColor);
                var col = themeColor.Color;
                double tint = xlColor.ThemeTint;
                double thR = col.R;
                double thG = col.G;
                double thB = col.B;

                // A negative tint darkens each channel in proportion. For example, 68 with tint
                // -0.25 becomes 51.
                if (tint < 0)
                {
                    thR *= (1 + tint);
                    thG *= (1 + tint);
                    thB *= (1 + tint);
                }
                else if (tint > 0)
                {
                    // A positive tint blends each channel toward 255. For example, 68 with tint
                    // 0.4 becomes 40.8 + 102 = 142.8, which rounds to 143.
                    thR = (thR * (1 - tint)) + (255 * tint);
                    thG = (thG * (1 - tint)) + (255 * tint);
                    thB = (thB * (1 - tint)) + (255 * tint);
                }

                // Rounding and clamping keep each channel within 0 to 255 before the cast to byte.
                r = (byte)Math.Min(255, Math.Max(0, Math.Round(thR)));
                g = (byte)Math.Min(255, Math.Max(0, Math.Round(thG)));
                b = (byte)Math.Min(255, Math.Max(0, Math.Round(thB)));
                a = col.A;
            }
            else
            {
                r = xlColor.Color.R;
                g = xlColor.Color.G;
                b = xlColor.Color.B;
                a = xlColor.Color.A;
            }

            // Alpha is used only to decide between a colour and null; the Revit colour takes RGB
            // alone.
            return a > 0 ? new Color(r, g, b) : null;
        }

        /// <summary>
        /// Copies the font and fill colours into the Revit style. An override flag is raised only
        /// when the colour resolved, so cells with no colour keep the schedule's own colours.
        /// </summary>
        private void ChangeCellColor(IXLStyle xlStyle, IXLCell excelCell, TableCellStyle style,
            TableCellStyleOverrideOptions options)
        {
            // The workbook is needed so that theme colours can be resolved.
            XLWorkbook wb = excelCell.Worksheet.Workbook;
            // TEXT COLOR
            var textColor = GetRevitColor(xlStyle.Font.FontColor, wb);
            if (textColor != null)
            {
                style.TextColor = textColor;
                options.FontColor = true;
            }

            // BACKGROUND
            var bgColor = GetRevitColor(xlStyle.Fill.BackgroundColor, wb);
            if (bgColor != null)
            {
                style.BackgroundColor = bgColor;
                options.BackgroundColor = true;
            }

            // viền (bỏ qua)
        }

        // Hàn đưa hình ảnh từ Excel sang Revit
        private ElementId GetImageFromExcelAndLoadToRevit(IXLPicture picture)
        {
            // Declared outside the try block so the finally block can remove the temporary file
            // whether loading worked or not.
            string tempPath = null;
            try
            {
                // --- 1. XÁC ĐỊNH ĐỊNH DẠNG ---
                string ext = picture.Format.ToString().ToLower();
                // The extension comes from the picture's format name in lowercase, for example
                // ".png", and a new GUID keeps each temporary file name unique.
                tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + ext);

                // --- 2. GHI FILE ---
                using (var fileStream = new FileStream(tempPath, FileMode.Create))
                {
                    // The stream is rewound first, because the same picture stream may have been
                    // read before.
                    picture.ImageStream.Position = 0;
                    picture.ImageStream.CopyTo(fileStream);
                }

                // --- 3. NẠP VÀO REVIT ---
                var options = new ImageTypeOptions(tempPath, false, ImageTypeSource.Import);
                // Revit imports the image from the file path, which is why the bytes must be on
                // disk first.
                var imageType = ImageType.Create(Doc, options);

                return imageType.Id;
            }
            catch (Exception)
            {
                // Any failure gives InvalidElementId; FillScheduleCells checks for it and skips
                // the image without a message.
                return ElementId.InvalidElementId;
            }
            finally
            {
                // Deleting is best effort: a failed delete is ignored so it cannot hide the result
                // that is returned.
                if (tempPath != null && File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        /// <summary>
        /// Kiểm tra và đảm bảo ActiveView hiện tại là 1 View an toàn (không phải Schedule).
        /// Nếu đang đứng ở Schedule, tự động tìm hoặc tạo 1 View 3D tạm để thoát ra.
        /// </summary>
        private bool EnsureSafeActiveView(string targetScheduleName)
        {
            // 1. Kiểm tra nếu đang mở chính xác Schedule đó -> Thì đóng nó tạm thời
            if (_uiDoc.ActiveView != null && _uiDoc.ActiveView.Name == targetScheduleName)
            {
                // Acts only when the active view carries the target schedule's name. It prefers an
                // existing non-template 3D view named "{3D}".
                var view3D = new FilteredElementCollector(Doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => v.Name == "{3D}" && !v.IsTemplate);

                if (view3D != null)
                {
                    _uiDoc.ActiveView = view3D;
                    return true;
                }
                else
                {
                    // Fallback: Tạo ngay 1 View 3D ngay lập tức nếu project rỗng
                    using (var tOpen = new Transaction(Doc, "Tạo View 3D tạm"))
                    {
                        tOpen.Start();
                        // Opens its own transaction, so this must run while no other transaction
                        // is open on the document. The first 3D view family type found is used.
                        var type = new FilteredElementCollector(Doc)
                            .OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>()
                            .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                        if (type != null)
                        {
                            view3D = View3D.CreateIsometric(Doc, type.Id);
                            // The new view gets the same name the lookup above searches for, so a
                            // later call finds it instead of creating another one.
                            view3D.Name = "{3D}";
                        }

                        // The commit comes before ActiveView is changed below, outside the
                        // transaction.
                        tOpen.Commit();
                    }

                    if (view3D != null)
                    {
                        _uiDoc.ActiveView = view3D;
                        return true;
                    }

                    return false;
                }
            }

            // Any other active view is left as it is.
            return true; // Đang không mở Schedule, view cũ an toàn
        }

        // Hàm tìm Cell () Nếu thay đổi thì mẹ nó lỡi
        private void ApplyMergedCells(TableSectionData headerData, IXLWorksheet worksheet, List<int> visibleRows,
            List<int> visibleCols)
        {
            // Clamping to these limits keeps merge ranges inside the header grid.
            int maxRevitRowIndex = headerData.NumberOfRows - 1;
            int maxRevitColIndex = headerData.NumberOfColumns - 1;

            foreach (var mergedRange in worksheet.MergedRanges)
            {
                int exFirstRow = mergedRange.FirstRow().RowNumber();
                int exLastRow = mergedRange.LastRow().RowNumber();
                int exFirstCol = mergedRange.FirstColumn().ColumnNumber();
                int exLastCol = mergedRange.LastColumn().ColumnNumber();

                // Each merged range is mapped to positions in the visible lists. For example, with
                // visibleRows [1,2,4,5] and a merge over rows 3 to 5, the start is index 2 (row 4)
                // and the end is index 3 (row 5).
                int revitStart = FindFirstVisibleIndex(visibleRows, exFirstRow, exLastRow);
                int revitEnd = FindLastVisibleIndex(visibleRows, exFirstRow, exLastRow);
                int revitCol1Merge = FindFirstVisibleIndex(visibleCols, exFirstCol, exLastCol);
                int revitCol2Merge = FindLastVisibleIndex(visibleCols, exFirstCol, exLastCol);

                // Merge bắt đầu từ vị trí
                if (revitStart != -1 && revitEnd != -1 && revitCol1Merge != -1 && revitCol2Merge != -1)
                {
                    // A range that lies wholly in hidden rows or columns gives -1 and is skipped
                    // by the check above.
                    revitStart = Math.Min(revitStart, maxRevitRowIndex);
                    revitEnd = Math.Min(revitEnd, maxRevitRowIndex);
                    revitCol1Merge = Math.Min(revitCol1Merge, maxRevitColIndex);
                    revitCol2Merge = Math.Min(revitCol2Merge, maxRevitColIndex);
                    // A merge whose visible part is a single cell has nothing to merge and is
                    // skipped.
                    if (revitStart == revitEnd && revitCol1Merge == revitCol2Merge) continue;

                    try
                    {
                        TableMergedCell mergeRange =
                            new TableMergedCell(revitStart, revitCol1Merge, revitEnd, revitCol2Merge);
                        headerData.MergeCells(mergeRange);
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                        // Argument errors from MergeCells skip that range quietly; other
                        // exceptions are reported with the Excel start row.
                        continue;
                    }
                    catch (Exception e)
                    {
                        MyMsgBox.Show($"Lỗi Merge tại Excel Row {exFirstRow}: {e.Message}", "LanvoRo Notification!",
                            MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }
            }
        }

        // --- CÁC HÀM HỖ TRỢ TÌM KIẾM INDEX (THÊM VÀO CÙNG CLASS) ---
        private int FindFirstVisibleIndex(List<int> visibleList, int startExIdx, int endExIdx)
        {
            // Scans forward and returns the first position whose Excel number lies in the
            // inclusive range, or -1. The result is an index into the list and not an Excel
            // number.
            for (int i = 0; i < visibleList.Count; i++)
            {
                if (visibleList[i] >= startExIdx && visibleList[i] <= endExIdx)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Scans backward for the last position in the range. The visible lists are in ascending
        /// order, so this pairs with FindFirstVisibleIndex to give a contiguous span.
        /// </summary>
        private int FindLastVisibleIndex(List<int> visibleList, int startExIdx, int endExIdx)
        {
            for (int i = visibleList.Count - 1; i >= 0; i--)
            {
                if (visibleList[i] >= startExIdx && visibleList[i] <= endExIdx)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Lets the user pick an existing workbook, then prepares the state ImportExcel needs. The
        /// out path is empty when the dialog is cancelled, and the selected file otherwise.
        /// </summary>
        public void BrowseExcelPath(out string path)
        {
            path = string.Empty;
            // A save dialog is used with CheckFileExists on, so only an existing file can be
            // confirmed.
            var saveFileDialog = CreateSaveFileDialog();

            // Cancelling returns before the waiting window appears and leaves the earlier file and
            // sheet list in place.
            if (saveFileDialog.ShowDialog() != true) return;
            var waitingWindow = new LanvoRo.WPF.WaitingWindow();
            waitingWindow.Show();

            path = saveFileDialog.FileName;
            try
            {
                // Returns either the chosen file or a temporary copy of it. ImportExcel always
                // reads the path stored below, so it may read the copy.
                var fileInfo = EnsureFileNotInUse(path);
                LoadWorksheetNames(fileInfo.FullName);

                // The suggested schedule name follows the first sheet. SanitizeName turns a null
                // sheet name into an empty string.
                ScheduleName = SanitizeName(SeSheet);
                _filePath = fileInfo.FullName;
            }
            finally
            {
                // The waiting window closes even when loading throws; the exception then goes on
                // to the caller.
                waitingWindow.Close();
            }
         

        }

        /// <summary>
        /// Removes every run of the characters ] / : { } | ; &lt; &gt; ? ` ~ [ from the name, so
        /// "Sheet[1]" becomes "Sheet1". A null name gives an empty string.
        /// </summary>
        private static string SanitizeName(string name)
        {
            return Regex.Replace(name ?? string.Empty, @"[]\/:{}|;<>?`~[]+", string.Empty);
        }


        /// <summary>
        /// Opens the workbook only to read its sheet names and disposes it at once.
        /// </summary>
        private void LoadWorksheetNames(string filePath)
        {
            using (var workbook = new XLWorkbook(filePath))
            {
                // A new list replaces the old one, so a second browse lists only the new file's sheets.
                WorkSheetName = workbook.Worksheets.Select(w => w.Name).ToList();
                // The selected sheet resets to the first one, or to null for a workbook that has
                // no sheets.
                SeSheet = WorkSheetName.FirstOrDefault();
            }
        }

        /// <summary>
        /// When the file is locked, it is copied over a fixed file name in the same folder,
        /// replacing any earlier copy, and both _filePath and TempFilePath then point to that copy.
        /// </summary>
        private FileInfo EnsureFileNotInUse(string filePath)
        {
            var fileInfo = new FileInfo(filePath);

            // Nếu file đang bị khoá (ví dụ Excel đang mở), tạo bản sao tạm thời
            if (IsFileInUseCmd.IsFileInUse(fileInfo.FullName))
            {
                // The fixed name means each locked import overwrites the same copy.
                TempFilePath = Path.Combine(fileInfo.DirectoryName, "LanvoRoTemp.xlsx");
                File.Copy(fileInfo.FullName, TempFilePath, true);
                _filePath = TempFilePath;
                fileInfo = new FileInfo(TempFilePath);
            }

            return fileInfo;
        }

        /// <summary>
        /// Holds the path of the last copy made by EnsureFileNotInUse; it is set only when the
        /// chosen file was in use.
        /// </summary>
        public string TempFilePath { get; set; }

        private SaveFileDialog CreateSaveFileDialog()
        {
            // The dialog starts in a fixed folder under the user's temp path.
            string directoryPath = Path.Combine(Path.GetTempPath(), "FQUL");
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.InitialDirectory = Path.GetFullPath(directoryPath);
            saveFileDialog.Title = "Import Excel Files";
            // OverwritePrompt is off, so choosing an existing file does not raise the save
            // dialog's overwrite warning.
            saveFileDialog.CheckFileExists = true;
            saveFileDialog.CheckPathExists = true;
            saveFileDialog.OverwritePrompt = false;
            saveFileDialog.DefaultExt = "xlsx";
            saveFileDialog.Filter = "Excel files (*.xlsx)|*.xlsx";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;
            return saveFileDialog;
        }

        /// <summary>
        /// Bound name for the single-sheet import. It is refilled from the selected sheet on each
        /// browse and can be edited before ImportExcel runs.
        /// </summary>
        public string ScheduleName
        {
            get => _scheduleName;
            set
            {
                _scheduleName = value;
                OnPropertyChanged(nameof(ScheduleName));
            }
        }

        /// <summary>
        /// Starts as the first category name. It does not raise change notification, unlike the
        /// properties around it.
        /// </summary>
        public string SeCat { get; set; }

        /// <summary>
        /// Replacing the list raises change notification, so bound sheet pickers refresh after a
        /// browse.
        /// </summary>
        public List<string> WorkSheetName
        {
            get => _workSheetName;
            set
            {
                _workSheetName = value;
                OnPropertyChanged(nameof(WorkSheetName));
            }
        }

        /// <summary>
        /// Sheet used by ImportExcel in single-sheet mode; it is passed to workbook.Worksheet by
        /// name.
        /// </summary>
        public string SeSheet
        {
            get => _seSheet;
            set
            {
                _seSheet = value;
                OnPropertyChanged(nameof(SeSheet));
            }
        }

        /// <summary>
        /// Backing fields for the options that WriteJson saves and ReadJson restores.
        /// </summary>
        private bool _autoArea, _printArea, _allWorksheets;
        public bool AutoArea { get => _autoArea; set => SetProperty(ref _autoArea, value); }
        /// <summary>
        /// When on, TryGetWorksheetSize takes the bounding box of the sheet's print areas instead
        /// of the used range.
        /// </summary>
        public bool PrintArea { get => _printArea; set => SetProperty(ref _printArea, value); }
        /// <summary>
        /// When on, ImportExcel imports every sheet after one confirmation, and existing schedules
        /// are overwritten without asking.
        /// </summary>
        public bool AllWorksheets { get => _allWorksheets; set => SetProperty(ref _allWorksheets, value); }

        /// <summary>
        /// Saves only the three option flags, as indented JSON, to the configured path.
        /// </summary>
        public void WriteJson()
        {
            var importExcelClass = new ImportExcelClass()
            {
                AutoArea = AutoArea,
                PrintArea = PrintArea,
                AllWorksheets = AllWorksheets
            };
            var json = JsonConvert.SerializeObject(importExcelClass, Formatting.Indented);
            File.WriteAllText(AppConfig.Instance.Paths.ImportExcelPath, json);
        }

        /// <summary>
        /// Any failure, such as a missing file, bad JSON or a null result, is swallowed and the
        /// current option values stay as they are.
        /// </summary>
        public void ReadJson()
        {
            try
            {
                var jsonRead = File.ReadAllText(AppConfig.Instance.Paths.ImportExcelPath);
                var deserializeObject = JsonConvert.DeserializeObject<ImportExcelClass>(jsonRead);
                // The setters raise change notification, so the dialog shows the restored options.
                AutoArea = deserializeObject.AutoArea;
                PrintArea = deserializeObject.PrintArea;
                AllWorksheets = deserializeObject.AllWorksheets;
            }
            catch (Exception)
            {
            }
        }
    }
}
