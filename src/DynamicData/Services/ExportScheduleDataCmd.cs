using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.Localization;
using LanvoRo.Others;
using LanvoRo.ParameterFormula.Helpers;
using LanvoRo.ThisApp;
using LanvoRo.WPF;
using static LanvoRo.Others.ProcessStartWindows;
using static LanvoRo.ThisApp.BrowseSavePath;
using static LanvoRo.ThisApp.ExcelStyle;
using Color = System.Drawing.Color;

namespace LanvoRo.DynamicData.Services
{
    // ReSharper disable once UnusedType.Global
    public class ExportScheduleDataCmd
    {
        /// <summary>
        /// Marker written into metadata row 6 (and row 3) to flag ElementId columns that get a
        /// dropdown; the colouring and dropdown passes compare against this exact string, so
        /// changing it changes which columns are treated as mapped.
        /// </summary>
        private const string MappingMark = "✌\uFE0E㋡";

        public static string OutputPath;
        private readonly List<ElementId> _parameterIdList = new();
        private readonly XLWorkbook _workbook = new();
        private int _cultureFormatIndex;
        private Document _doc;
        private string _fileName;
        private int _headerRowsCount;
        private bool _tryNumberFormat;
        private UIApplication _uiApp;
        private int _unDelRows;

        public bool ExportScheduleData(UIApplication uiapp)
        {
            _uiApp = uiapp ?? throw new ArgumentNullException(nameof(uiapp));
            _doc = _uiApp.ActiveUIDocument.Document;
            var activeView = _doc.ActiveView;

            if (activeView.ViewType != ViewType.Schedule)
            {
                var autoLoadSchedules = new Dialogs.AutoLoadSchedules(uiapp);
                var dialogResult = autoLoadSchedules.ShowDialog();
                if (dialogResult == false) return false;
            }

            // Read again because the AutoLoadSchedules dialog can change the active view.
            activeView = _doc.ActiveView;
            _fileName = activeView.Name;

            LoadSavedPathsAndSettings();

            // The saved path is reused only if it already contains the schedule name; otherwise
            // the user is asked again, and cancelling aborts the export.
            if (string.IsNullOrWhiteSpace(OutputPath) || !OutputPath.Contains(_fileName))
                if (!ChooseOutputPath(_fileName))
                    return false;

            bool result;
            var waitingWindow = new WaitingWindow();
            waitingWindow.Show();

            try
            {
                // Still checked after the dialog, since the active view may remain a non-schedule
                // view.
                if (activeView is not ViewSchedule viewSchedule)
                {
                    LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(TranslationManager.Translate("Msg_NotSchedule", "Active view is not a schedule."),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    waitingWindow.Close();
                    return false;
                }

                using (var trans = new TransactionGroup(_doc, "Sync Export Schedule"))
                {
                    trans.Start();

                    if (viewSchedule.Definition.IsMaterialTakeoff)
                        result = ExportMaterialTakeOffSchedules(_doc, viewSchedule, OutputPath);
                    else
                        result = ExportScheduleData(_doc, viewSchedule, OutputPath);

                    // Rolled back on purpose: ShowSortOptions commits a transaction that changes
                    // the schedule's headers, totals and grouping only to get a flat table, and
                    // rolling back the group leaves the model as it was.
                    trans.RollBack();
                }

                if (result)
                {
                    SaveLastPath(OutputPath);
                    Process.Start(GetExplorerExe(), $"\"{OutputPath}\"");
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                waitingWindow.Close();
            }

            return true;
        }

        /// <summary>
        ///     Tìm phần tử đầu tiên có thể xoá. Nếu không có, fallback = phần tử đầu tiên trong danh sách.
        ///     Khi multiCat == true: ưu tiên nhóm Category có số lượng phần tử lớn nhất, sau đó chọn phần tử có thể xoá; nếu
        ///     không có, lấy phần tử đầu tiên của nhóm đó.
        /// </summary>
        private Element FindTheFirstEle(Document doc, List<Element> elements, bool multiCat)
        {
            Element theEle;
            if (multiCat)
            {
                // Chia theo Category (nếu Category null => nhóm -1), chọn nhóm có số phần tử lớn nhất
                var groupWithMostCat = elements
                    .GroupBy(e => e.Category?.Id.Value ?? -1)
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault();

                // Trả về phần tử có thể xoá trong nhóm đó, hoặc null nếu nhóm rỗng / không có phần tử xoá được
                theEle = groupWithMostCat?.FirstOrDefault(ele => DocumentValidation.CanDeleteElement(doc, ele.Id));
            }
            else
            {
                // Không multiCat: tìm phần tử xoá được đầu tiên trong toàn danh sách, có thể là null
                theEle = elements.FirstOrDefault(ele => DocumentValidation.CanDeleteElement(doc, ele.Id));
            }

            // Fallback: nếu không tìm được phần tử xoá được, lấy phần tử đầu tiên của list,
            // nếu list rỗng thì sẽ là null
            return theEle ?? elements.FirstOrDefault();
        }

        // ReSharper disable once UnusedMember.Global
        public bool ExportMaterialTakeOffSchedules(Document doc, ViewSchedule viewSchedule, string pathX)
        {
            var file = new FileInfo(pathX);
            try
            {
                if (file.Exists) file.Delete();
            }
            catch (IOException e)
            {
                LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(e.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var tableData = viewSchedule.GetTableData();
            var tableSectionData = tableData.GetSectionData(SectionType.Body);
            var nRows = tableSectionData.NumberOfRows;
            var nColumns = tableSectionData.NumberOfColumns;
            var sheetName = FixLongPath.CutStringLength(viewSchedule.Name, 31);

            // Counts the header row so data rows are offset below it in SetExcelLanvoroInfo.
            if (viewSchedule.Definition.ShowHeaders)
                _unDelRows++;

            var scheduleFields = CheckField(viewSchedule);

            var fn = new GetElementsForExport(doc, viewSchedule);
            var elementIdString = fn.GetElementIdMaterialTakeOff(out var elements
                , ref _unDelRows);

            if (elementIdString == null || elementIdString.Count == 0)
            {
                LanvoRo.LanvoRoMessageBox.MyMsgBox.Show("Oops...! Something went wrong!", string.Empty
                    , MessageBoxButton.OK, MessageBoxImage.Warning);

                return false;
            }

            var prList = new List<Parameter>();
            var definitions = new List<Definition>();
            Element ele = elements.FirstOrDefault();
            // Throws if elements is empty; the check above only tests the id strings.
            var parameters = ele.Parameters;

            // For each schedule parameter id, takes the matching parameter of the first element;
            // ids not found get null, so prList keeps one entry per column.
            foreach (var id in _parameterIdList)
            {
                var count = prList.Count;
                foreach (Parameter pr in parameters)
                    if (pr.Id == id)
                    {
                        prList.Add(pr);
                        definitions.Add(pr.Definition);
                        break;
                    }

                if (count == prList.Count)
                {
                    prList.Add(null);
                    definitions.Add(null);
                }
            }

            //-----Create sheets from the names
            var ws = _workbook.Worksheets.Add(sheetName);

            #region HeaderRow

            if (viewSchedule.Definition.ShowHeaders)
                for (var i = 1; i <= prList.Count; i++)
                {
                    //-----Set the cell values (C#  indices starts with 0, thus the -1)
                    var wsCell = ws.Cell(1, i);

                    var nameHeader = viewSchedule.GetCellText(SectionType.Body, 0, i - 1);
                    wsCell.Value = nameHeader;
                }

            #endregion

            #region NumberFormat

            if (nRows >= 1)
                for (var i = 1; i <= elements.Count; i++)
                for (var j = 1; j <= definitions.Count; j++)
                {
                    var wsCell = ws.Cell(i + 1, j);
                    // Rows start at 2 to leave row 1 for the headers; an element that lacks the
                    // definition gets an empty cell.
                    var valParam = definitions[j - 1] == null ? null : elements[i - 1].get_Parameter(definitions[j - 1])?.AsValueString();
                    SwitchCellNumberFormat(wsCell, valParam, _tryNumberFormat,
                        NumberCultures.Cultures[_cultureFormatIndex].Culture);
                }

            #endregion

            SetExcelLanvoroInfo(ws, prList, new List<int>(), nColumns, viewSchedule,
                elementIdString, scheduleFields
                , true);

            AddComment(ws, nRows, nColumns + 2);
            AddNote(ws, nRows, 2);
            AddLanvoroInfo(_workbook);
            _workbook.SaveAs(file.FullName);
            return true;
        }

        /// <summary>
        ///     Bật ShowHeaders, tắt ShowGrandTotal và các thuộc tính hiển thị phụ trợ trong Sort/Group Fields.
        /// </summary>
        private void ShowSortOptions(Document doc, ViewSchedule viewSchedule)
        {
            var scheduleDefinition = viewSchedule.Definition;
            using (var transaction = new Transaction(doc, "ShowHeaders"))
            {
                transaction.Start();
                if (!scheduleDefinition.ShowHeaders)
                    scheduleDefinition.ShowHeaders = true;
                if (scheduleDefinition.ShowGrandTotal)
                    scheduleDefinition.ShowGrandTotal = false;

                var sortGroupFieldCount = scheduleDefinition.GetSortGroupFieldCount();

                if (sortGroupFieldCount != 0)
                {
                    var sortGroupFields = scheduleDefinition.GetSortGroupFields();

                    // Với key-schedule: chỉ giữ sort nếu là một field "Key Name"
                    if (scheduleDefinition.IsKeySchedule)
                    {
                        if (sortGroupFieldCount == 1)
                        {
                            var firstSortGroupField = sortGroupFields.First();
                            var fieldId = firstSortGroupField.FieldId;
                            var field = scheduleDefinition.GetField(fieldId);
                            if (field.GetName() != "Key Name")
                            {
                                scheduleDefinition.ClearSortGroupFields();
                                sortGroupFields = scheduleDefinition.GetSortGroupFields();
                            }
                        }
                        else
                        {
                            scheduleDefinition.ClearSortGroupFields();
                            sortGroupFields = scheduleDefinition.GetSortGroupFields();
                        }
                    }

                    // Tắt những hiển thị phụ bên dưới Header
                    foreach (var sortGroup in sortGroupFields)
                    {
                        if (sortGroup.ShowBlankLine)
                            sortGroup.ShowBlankLine = false;
                        if (sortGroup.ShowFooter)
                            sortGroup.ShowFooter = false;
                        if (sortGroup.ShowFooterCount)
                            sortGroup.ShowFooterCount = false;
                        if (sortGroup.ShowFooterTitle)
                            sortGroup.ShowFooterTitle = false;
                        if (sortGroup.ShowHeader)
                            sortGroup.ShowHeader = false;
                    }

                    scheduleDefinition.SetSortGroupFields(sortGroupFields);
                }

                transaction.Commit();
            }
        }

        public bool ExportScheduleData(Document doc, ViewSchedule viewSchedule, string pathX)
        {
            // Must run before reading the table data, because the row and column counts and the
            // cell texts below depend on headers being shown and grouping rows being removed.
            ShowSortOptions(doc, viewSchedule);

            var file = new FileInfo(pathX);
            try
            {
                if (file.Exists) file.Delete();
            }
            catch (IOException e)
            {
                LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(e.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var tableData = viewSchedule.GetTableData();
            var tableSectionData = tableData.GetSectionData(SectionType.Body);
            var nRows = tableSectionData.NumberOfRows;
            var nColumns = tableSectionData.NumberOfColumns;

            var tableSectionText = new List<List<string>>();
            for (var i = 0; i < tableSectionData.NumberOfRows; i++)
            {
                var canRemoveRow = tableSectionData.CanRemoveRow(i);
                // Row 1 that cannot be removed is treated as a second header row; it is skipped
                // and nRows reduced so the sheet rows line up with tableSectionText.
                if (!canRemoveRow && i == 1)
                {
                    // Nếu là Header2 thì giảm giá trị row đi 1 để đúng theme
                    nRows--;
                    continue;
                }

                var valsRow = new List<string>();
                for (var j = 0; j < nColumns; j++)
                {
                    var valCell = viewSchedule.GetCellText(SectionType.Body, i, j);
                    valsRow.Add(valCell);
                }

                tableSectionText.Add(valsRow);
            }

            var sheetList = _workbook.Worksheets.ToList();
            var sheetName = FixLongPath.CutStringLength(viewSchedule.Name, 31);
            // Sheet names are cut to 31 characters (the Excel limit), but this check compares the
            // full view name, so a name longer than 31 characters never matches an existing sheet.
            if (sheetList.All(sheet => sheet.Name != viewSchedule.Name))
            {
                #region AppendTableData

                var ws = _workbook.Worksheets.Add(sheetName);

                if (nRows >= 1)
                    for (var i = 1; i <= nRows; i++)
                    for (var j = 1; j <= nColumns; j++)
                    {
                        //-----Set the cell values (C#  indices starts with 0, thus the -1)
                        var wsCell = ws.Cell(i, j);
                        var valCell = tableSectionText[i - 1][j - 1];
                        SwitchCellNumberFormat(wsCell, valCell, _tryNumberFormat,
                            NumberCultures.Cultures[_cultureFormatIndex].Culture);
                    }

                //-----Tự động điều chỉnh độ rộng cột sao cho vừa vặn nội dung (ref: https://github.com/ClosedXML/ClosedXML/wiki/Column)
                const int valueCount = 200;
                var count = Math.Min(nRows, valueCount);
                if (count > 0 && nColumns > 0)
                    for (var column = 1; column <= nColumns; column++)
                        ws.Column(column).AdjustToContents(1, count);

                #endregion

                var fn = new GetElementsForExport(doc, viewSchedule);
                var elementIdString
                    = fn.GetScheduleElementsInfo(out var elements, ref _unDelRows, out var multiCat);

                if (elementIdString == null || elementIdString.Count == 0)
                {
                    LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(TranslationManager.Translate("Msg_SomethingWentWrong", "Oops...! Something went wrong!"),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    return false;
                }

                var prList = new List<Parameter>();
                // Sample element supplying the Parameter objects for each column; a deletable
                // element is preferred, and with several categories one from the largest category.
                // Throws below if the element list is empty.
                Element ele = FindTheFirstEle(doc, elements, multiCat);

                var parameters = ele.Parameters;
                var prCount = prList.Count;

                // TypeId của TypeElement hỗ trợ fetch thêm parameter
                ElementType eleType = doc.GetElement(ele.GetTypeId()) as ElementType;
                var scheduleFields = CheckField(viewSchedule);

                ParameterSet parametersOfType = null;
                if (eleType != null) parametersOfType = eleType.Parameters;

                var indexOfTypePr = new List<int>();
                // prList is kept index-aligned with _parameterIdList: each id adds exactly one
                // entry, first from the instance, then from the type, else null, so column j maps
                // to prList[j - 1].
                foreach (var id in _parameterIdList)
                {
                    foreach (Parameter pr in parameters)
                        if (pr.Id == id)
                        {
                            prList.Add(pr);
                            break;
                        }

                    // Nếu Parameter trên Element hiện tại không tìm thấy tương đương
                    // Tìm thêm trên Parameter của TypeElement (nếu có)
                    if (prCount == prList.Count && parametersOfType != null)
                        foreach (Parameter pr in parametersOfType)
                            if (pr.Id == id)
                            {
                                prList.Add(pr);
                                // Remembers positions of type-level parameters so their columns
                                // are marked "Modifiable (Type)".
                                indexOfTypePr.Add(prList.Count - 1);
                                break;
                            }

                    // Thêm Parameter null là sẽ ghi trống
                    if (prCount == prList.Count)
                        prList.Add(null);

                    prCount = prList.Count;
                }

                SetExcelLanvoroInfo(ws, prList, indexOfTypePr, nColumns, viewSchedule,
                    elementIdString, scheduleFields, false, multiCat, ele);

                AddComment(ws, nRows, nColumns + 2);
                AddNote(ws, nRows, 2);
            }

            AddLanvoroInfo(_workbook);
            _workbook.SaveAs(file.FullName);
            return true;
        }

        /// <summary>
        ///     Lấy các Parameters có hiện lên Schedule
        /// </summary>
        private List<ScheduleField> CheckField(ViewSchedule viewSchedule)
        {
            var scheduleFields = new List<ScheduleField>();

            // Lấy thông tin các parameter có trên Schedule
            var nFields = viewSchedule.Definition.GetFieldCount();
            for (var fieldIndex = 0; fieldIndex < nFields; fieldIndex++)
            {
                var field = viewSchedule.Definition.GetField(fieldIndex);

                // Trường hợp không hiển thị trên schedule thì bỏ qua
                if (field.IsHidden)
                    continue;

                // Appends to a field that lives for the whole command, so calling this twice on
                // one instance duplicates ids.
                _parameterIdList.Add(field.ParameterId);
                scheduleFields.Add(field);
            }

            return scheduleFields;
        }

        private void AddNote(IXLWorksheet ws, int row, int col)
        {
            // Places the legend below the data: the last table row plus the 7 metadata rows
            // inserted later plus a gap of 2.
            row = row + MetaNames.META_ROWS + 2;

            ws.Cell(row, col).Value = string.Format(TranslationManager.Translate("Excel_LegendModifiable", "({0}) = Modifiable"), "Default");
            ws.Cell(row + 1, col).Value = TranslationManager.Translate("Excel_LegendReadOnly", "{Red} = Read Only");
            ws.Cell(row + 2, col).Value = TranslationManager.Translate("Excel_LegendTypeParam", "{Blue} = Type Parameters + Modifiable");
            ws.Cell(row + 3, col).Value = TranslationManager.Translate("Excel_LegendNote", "{Gray} = Note");
            ws.Cell(row + 4, col).Value = TranslationManager.Translate("Excel_LegendUnmodifiableRow", "{Gray Row} = Unmodifiable");
            ws.Cell(row + 5, col).Value = TranslationManager.Translate("Excel_LegendChangeType", "{Purple} = Allows changing value using dropdown");

            var colour = Color.Gray;
            var rangeModify = ws.Range(ws.Cell(row, col), ws.Cell(row + 5, col));
            rangeModify.Style.Font.FontColor = XLColor.FromColor(colour);
        }

        private void AddComment(IXLWorksheet ws, int row, int col)
        {
            var comment = "Wish you and the world peace";
            // The comment column is hidden; the comment itself holds a fixed signature text.
            ws.Column(col).Hide();
            var cmt = ws.Cell(row, col).CreateComment();
            cmt.SetAuthor("LanvoRo");
            cmt.AddSignature();
            cmt.AddText(comment);
            cmt.Visible = false;
        }

        /// <summary>
        /// Accepts check marks, "1" and yes-words in several languages, case-insensitive after
        /// trimming; null or blank is neither yes nor no.
        /// </summary>
        public static bool IsYesValue(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return false;
            val = val.Trim();

            // Ký tự đặc biệt
            if (val == "✔" || val == "✓" || val == "1") return true;

            var key = val.ToLowerInvariant();
            return key == "yes" || key == "true" || key == "có"
                || key == "oui" || key == "ja" || key == "sim" || key == "đúng";
        }

        public static bool IsNoValue(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return false;
            val = val.Trim();

            // Ký tự đặc biệt
            if (val == "✖" || val == "✕" || val == "0") return true;

            var key = val.ToLowerInvariant();
            return key == "no" || key == "false" || key == "không"
                || key == "non" || key == "nein" || key == "não" || key == "sai";
        }

        private void SetExcelLanvoroInfo(IXLWorksheet ws, List<Parameter> prList, List<int> indexOfTypePr, int nColumns
            , ViewSchedule viewSchedule
            , List<string> elementIdString
            , List<ScheduleField> scheduleFields
            , bool isMaterialTakeoff = false, bool multiCat = false, Element sampleElement = null)
        {
            // ==============================
            // 1. Chuẩn bị header + metadata
            // ==============================

            // Tên cột (Header thực tế) và ParameterId
            List<string> columnNames;
            List<string> columnParameterIds;

            if (isMaterialTakeoff)
            {
                // Material Takeoff: dùng Parameter.Definition
                columnNames = prList
                    .Select(p => p?.Definition?.Name ?? string.Empty)
                    .ToList();

                columnParameterIds = prList
                    .Select(p => p?.Id.Value.ToString() ?? string.Empty)
                    .ToList();
            }
            else
            {
                // Schedule thường: dùng ScheduleField
                columnNames = scheduleFields
                    .Select(sf => sf.GetName())
                    .ToList();

                columnParameterIds = scheduleFields
                    .Select(sf => sf.ParameterId.Value.ToString())
                    .ToList();
            }

            // Các hàng metadata mặc định
            List<string> dataTypeLabels = new();         // Nhãn DataType / Spec của Parameter
            List<string> storageTypes = new();     // StorageType
            List<string> modifiableFlags = new();     // Editable? (Modifiable/Unmodifiable/Modifiable(Type))
            List<string> typeIds = new();           // TypeId của DataType

            // ========================================
            // 2. Thu thập metadata từ Parameter
            // ========================================
            foreach (var pr in prList)
            {
                // dataTypeLabel becomes metadata row 3, storageType row 5 (StorageType name) and
                // modifiable row 6 (editability). Defaults hold for a null parameter.
                var dataTypeLabel = "Unmodifiable";
                var storageType = "None";
                var modifiable = "Unmodifiable";
                var typeId = string.Empty;

                try
                {
                    if (pr != null)
                    {
                        // Spec (DataType) của Parameter
                        var spec = pr.Definition.GetDataType();
                        storageType = pr.StorageType.ToString();
                        typeId = spec.TypeId;

                        var isReadOnly = pr.IsReadOnly;

                        // Nếu là ReadOnly thì bỏ qua phần phân loại editable/unit
                        if (isReadOnly)
                        {
                            // Ghi <Read Only> vào hàng DataType
                            dataTypeLabel = "<Read Only>";
                            modifiable = "Unmodifiable";
                            // continue still runs the finally block, so every parameter adds
                            // exactly one entry to each list, keeping them column-aligned.
                            continue;
                        }

                        // Kiểu Element Id
                        if (storageType == StorageType.ElementId.ToString())
                        {
                            // Phát hiện đây có phải Type/Material/Category/Level... parameter
                            // bằng cách thử build mapping.
                            if (sampleElement != null &&
                                ElementMappingHelper.TryGetElementIdMappingOptions(pr, _doc, sampleElement, out var mappingItems) &&
                                mappingItems != null && mappingItems.Count > 0)
                            {
                                // Hàng 6: đánh dấu cột cho phép chọn giá trị bằng dropdown
                                modifiable = MappingMark;

                                // Hàng 3: tham số tên Family/Type được ghi dạng Text
                                var internalDef = pr.Definition as InternalDefinition;
                                if (internalDef != null &&
                                    internalDef.BuiltInParameter == BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM)
                                {
                                    dataTypeLabel = "Type Name (Text)";
                                }
                                else
                                {
                                    dataTypeLabel = MappingMark;
                                }
                            }
                            else
                            {
                                // Không tìm được danh sách mapping từ Revit
                                modifiable = "Unmodifiable";
                                dataTypeLabel = MappingMark;
                            }

                            continue;
                        }

                        // Storage type khác ElementId (Double, Int, String...)
                        if (storageType != StorageType.None.ToString())
                            modifiable = "Modifiable";

                        // Nếu parameter type sử dụng để fetch thông tin Parameter trên Type
                        if (indexOfTypePr.Contains(prList.IndexOf(pr)))
                            modifiable = "Modifiable (Type)";

                        dataTypeLabel = LabelUtils.GetLabelForSpec(spec);
                    }
                }
                catch
                {
                    // Nếu lỗi gì đó trong lúc lấy Parameter metadata => đánh dấu unmodifiable
                    modifiable = "Unmodifiable";
                    typeId = string.Empty;
                }
                finally
                {
                    dataTypeLabels.Add(dataTypeLabel);            // Nhãn Spec (DataType)
                    storageTypes.Add(storageType);    // StorageType (String, Int, Double, ElementId, None,...)
                    modifiableFlags.Add(modifiable);     // Editable?
                    typeIds.Add(typeId);                // TypeId của DataType
                }
            }

            // ==============================
            // 3. Ghi metadata vào worksheet
            // ==============================

            // Dành 7 dòng trên cùng cho metadata (rows 1..7)
            ws.Row(1).InsertRowsAbove(MetaNames.META_ROWS);

            for (var i = 1; i <= nColumns; i++)
            {
                // Row 1: Header hiển thị (Column Header)
                ws.Cell(1, i).Value = (columnNames.ElementAtOrDefault(i - 1) ?? string.Empty);

                // Row 2: ParameterId
                ws.Cell(2, i).Value = (columnParameterIds.ElementAtOrDefault(i - 1) ?? string.Empty);

                // Row 3: Nhãn DataType (Spec của Parameter)
                ws.Cell(3, i).Value = (dataTypeLabels.ElementAtOrDefault(i - 1) ?? string.Empty);

                // Row 4: TypeId của DataType
                ws.Cell(4, i).Value = (typeIds.ElementAtOrDefault(i - 1) ?? string.Empty);

                // Row 5: StorageType (String, Int, Double, ElementId, None, ...)
                ws.Cell(5, i).Value = (storageTypes.ElementAtOrDefault(i - 1) ?? string.Empty);

                // Row 6: Editable? (Modifiable/Unmodifiable/Modifiable(Type))
                ws.Cell(6, i).Value = (modifiableFlags.ElementAtOrDefault(i - 1) ?? "Unmodifiable");

                // Row 7: Unit (ForgeTypeId của Unit mà Revit sẽ hiểu)
                var viewField = scheduleFields[i - 1];
                var fieldFormatOptions = viewField.GetFormatOptions();
                if (fieldFormatOptions.UseDefault)
                {
                    ws.Cell(7, i).Value = "Default";
                }
                else
                {
                    var fieldTypeId = fieldFormatOptions.GetUnitTypeId();
                    ws.Cell(7, i).Value = fieldTypeId.TypeId;
                }

                // Nếu field không hiển thị dạng Standard thì không cho phép edit
                if (viewField.DisplayType != ScheduleFieldDisplayType.Standard)
                    ws.Cell(6, i).Value = "Unmodifiable";
            }

            // Cột A: dùng để đánh dấu dòng dữ liệu / LanvoRo
            ws.Column(1).InsertColumnsBefore(1);

            // ==========================================
            // 4. Xác định vùng dữ liệu & dòng mapping ID
            // ==========================================

            // Tổng số dòng đã dùng ở phía trên (metadata + header)
            var headerRowsCount = _headerRowsCount + MetaNames.META_ROWS + _unDelRows;

            // Dòng kết thúc phần dữ liệu chính
            var endOfListRowsCount = headerRowsCount + elementIdString.Count;

            // Cột thêm vào = nColumns + 1 (cột A)
            var idColumnIndex = nColumns + 1;

            // Đánh dấu từng dòng dữ liệu
            for (var i = 1; i <= elementIdString.Count; i++)
            {
                var input = "🍀";
                var row = i + headerRowsCount;
                ws.Cell(row, 1).Value = input;

                // input is a constant non-empty string, so this branch never runs.
                if (string.IsNullOrEmpty(input) || string.IsNullOrWhiteSpace(input))
                {
                    var color = Color.Gray;
                    var colorFont = Color.Red;
                    var rangeModify = ws.Range(ws.Cell(row, 1), ws.Cell(row, nColumns + 2));
                    rangeModify.Style.Fill.BackgroundColor = XLColor.FromColor(color);
                    rangeModify.Style.Font.FontColor = XLColor.FromColor(colorFont);
                }
            }

            // Sheet ẩn "Id" để lưu chuỗi ElementId chi tiết
            var idSheet = ws.Workbook.Worksheets.Add("Id");
            idSheet.Visibility = XLWorksheetVisibility.Hidden;
            const int chunkSize = 100;
            for (var i = 1; i <= elementIdString.Count; i++)
            {
                var id = elementIdString[i - 1];
                // Each id string goes on the same row as its data row so re-import can match them
                // by row number.
                var row = i + headerRowsCount;

                // Long id lists are split across cells of at most 100 characters without cutting
                // an id; an empty source gives one empty chunk.
                var chunks = SplitStringIntoChunks(id, chunkSize);
                for (var chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
                    idSheet.Cell(row, chunkIndex + 1).Value = chunks[chunkIndex];

                if (string.IsNullOrEmpty(id))
                {
                    var color = Color.Gray;
                    var colorFont = Color.Red;
                    var rangeModify = ws.Range(ws.Cell(row, 1), ws.Cell(row, nColumns + 1));
                    rangeModify.Style.Fill.BackgroundColor = XLColor.FromColor(color);
                    rangeModify.Style.Font.FontColor = XLColor.FromColor(colorFont);
                    idSheet.Cell(row, 1).Value = "-";
                    idSheet.Cell(row, 1).Style.Font.FontColor = XLColor.Gray;
                }
            }

            var dataTypeRow = 3;
            // Hides metadata rows 1 to 7 except row 3 (DataType), which stays visible as a guide.
            for (var i = 1; i <= MetaNames.META_ROWS; i++)
                if (i != dataTypeRow)
                    ws.Row(i).Hide();

            ws.Column(1).Hide();
            // Labels in column A name each metadata row for re-import; note row 4 holds the
            // DataType TypeId and row 7 the unit, while these labels read "Unit" and "UnitId".
            ws.Cell(1, 1).Value = "LanvoRo";
            ws.Cell(2, 1).Value = "ParameterId";
            ws.Cell(dataTypeRow, 1).Value = "DataType";
            ws.Cell(4, 1).Value = "Unit";
            ws.Cell(5, 1).Value = "StorageType";
            ws.Cell(6, 1).Value = "Modifiable?";
            ws.Cell(7, 1).Value = "UnitId";

            // Bôi màu vùng metadata / header / dữ liệu
            ApplyColorCoding(ws, MetaNames.META_ROWS, endOfListRowsCount, idColumnIndex);

            // Tô màu chữ cho Unmodifiable / Modifiable (Type) / cột dropdown
            for (var i = 2; i <= nColumns + 1; i++)
            {
                var modifiable = ws.Cell(6, i).GetValue<string>();
                if (modifiable == "Unmodifiable")
                    ws.Range(1, i, endOfListRowsCount, i).Style.Font.FontColor = XLColor.Red;
                else if (modifiable == "Modifiable (Type)")
                    ws.Range(1, i, endOfListRowsCount, i).Style.Font.FontColor = XLColor.Blue;
                else if (modifiable == MappingMark)
                    ws.Range(1, i, endOfListRowsCount, i).Style.Font.FontColor = XLColor.Purple;
            }

            IXLWorksheet valueSheet = null;
            IXLRange valueOption = null;
            for (var i = 2; i <= nColumns + 1; i++)
            {
                var typeIdText = ws.Cell(4, i).GetValue<string>();
                var dataTypeLabel = ws.Cell(3, i).GetValue<string>();
                var modifiable = ws.Cell(6, i).GetValue<string>();
                // A column is boolean if its TypeId contains "bool" or its row 3 label is "Yes/No"
                // or "Boolean".
                var isBool = (!string.IsNullOrEmpty(typeIdText) &&
                              typeIdText.IndexOf("bool", StringComparison.OrdinalIgnoreCase) >= 0) ||
                             (!string.IsNullOrEmpty(dataTypeLabel) &&
                              (dataTypeLabel.Equals("Yes/No", StringComparison.OrdinalIgnoreCase) ||
                               dataTypeLabel.Equals("Boolean", StringComparison.OrdinalIgnoreCase)));

                if (!isBool) continue;

                if (valueSheet == null)
                {
                    var wsBook = ws.Workbook;
                    const string valueSheetName = "ValueMapping";
                    if (!wsBook.Worksheets.TryGetWorksheet(valueSheetName, out valueSheet))
                    {
                        valueSheet = wsBook.Worksheets.Add(valueSheetName);
                        valueSheet.Cell(1, 1).Value = "✔"; // YES
                        valueSheet.Cell(2, 1).Value = "✖"; // NO
                        valueSheet.Visibility = XLWorksheetVisibility.Hidden;
                    }

                    valueOption = valueSheet.Range(1, 1, 2, 1);
                }

                // Rewrites existing yes or no values to the two check symbols so they match the
                // dropdown list; other text is left unchanged.
                for (var j = headerRowsCount + 1; j <= endOfListRowsCount; j++)
                {
                    var boolCell = ws.Cell(j, i);
                    var boolVal = boolCell.GetValue<string>()?.Trim();
                    if (string.IsNullOrEmpty(boolVal)) continue;

                    if (IsYesValue(boolVal))
                        boolCell.Value = "✔";
                    else if (IsNoValue(boolVal)) boolCell.Value = "✖";
                }

                // Center horizontally cho toàn bộ dòng dữ liệu boolean
                if (endOfListRowsCount >= headerRowsCount + 1)
                    ws.Range(headerRowsCount + 1, i, endOfListRowsCount, i)
                        .Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Nếu cột không Unmodifiable thì tô chữ tím và tạo dropdown
                if (modifiable != "Unmodifiable")
                {
                    ws.Range(1, i, endOfListRowsCount, i).Style.Font.FontColor = XLColor.Purple;

                    // Tạo Data Validation riêng cho cột Boolean này (Dropdown)
                    // Include phần modifiable (đến endOfListRowsCount) + tối thiểu 200 dòng sau đó
                    var lastRow = Math.Max(endOfListRowsCount, headerRowsCount + 200);
                    if (lastRow >= headerRowsCount + 1)
                    {
                        var range = ws.Range(headerRowsCount + 1, i, lastRow, i);
                        var dv = range.CreateDataValidation();
                        dv.List(valueOption);
                        dv.IgnoreBlanks = true;
                        dv.InCellDropdown = true;
                    }
                }
            }

            // ======================================================
            // 4b. Data Validation (Dropdown) for Parameter Mapping
            // ======================================================
            // Add Data Validation (Dropdown) for "ElementId" mapping columns (Type, Material, Category, Level, ...)
            IXLWorksheet mappingSheet = null;
            var mapColOffset = 1;
            for (var i = 2; i <= nColumns + 1; i++)
            {
                var storageType = ws.Cell(5, i).GetValue<string>()?.Trim();
                var editable = ws.Cell(6, i).GetValue<string>()?.Trim();
                var headerText = ws.Cell(1, i).GetValue<string>()?.Trim();

                if (storageType == "ElementId" && editable == MappingMark && !string.IsNullOrEmpty(headerText))
                {
                    // Lookup Parameter object
                    var currentParam = (i - 2) < prList.Count ? prList[i - 2] : null;

                    if (currentParam != null &&
                        ElementMappingHelper.TryGetElementIdMappingOptions(currentParam, _doc, sampleElement, out var mappingOptions) &&
                        mappingOptions != null && mappingOptions.Count > 0)
                    {
                        // 1. Prepare Mapping Sheet
                        if (mappingSheet == null)
                        {
                            var wsBook = ws.Workbook;
                            const string mappingSheetName = "_ElementMapping";
                            if (!wsBook.Worksheets.TryGetWorksheet(mappingSheetName, out mappingSheet))
                            {
                                mappingSheet = wsBook.Worksheets.Add(mappingSheetName);
                                mappingSheet.Visibility = XLWorksheetVisibility.Hidden;
                            }
                        }

                        // 2. Write Options to Mapping Sheet
                        // Format:
                        // Row 1: [Header] | Id
                        // Row 2: [Name1]  | [Id1]
                        mappingSheet.Cell(1, mapColOffset).Value = headerText;
                        mappingSheet.Cell(1, mapColOffset + 1).Value = "Id";

                        for (var k = 0; k < mappingOptions.Count; k++)
                        {
                            mappingSheet.Cell(k + 2, mapColOffset).Value = mappingOptions[k].Name;
                            mappingSheet.Cell(k + 2, mapColOffset + 1).Value = ElementMappingHelper.GetElementIdValue(mappingOptions[k].Id).ToString();
                        }

                        // 3. Create Validation on Main Sheet
                        var lastRow = Math.Max(endOfListRowsCount, headerRowsCount + 200);
                        if (lastRow >= headerRowsCount + 1)
                        {
                            var targetRange = ws.Range(headerRowsCount + 1, i, lastRow, i);
                            // Reference ONLY the Name column from mapping sheet
                            var sourceRange = mappingSheet.Range(2, mapColOffset, mappingOptions.Count + 1, mapColOffset);

                            var dv = targetRange.CreateDataValidation();
                            dv.List(sourceRange);
                            dv.IgnoreBlanks = true;
                            dv.InCellDropdown = true;
                        }

                        // Move offset for next potential mapping column
                        mapColOffset += 2;
                    }
                }
            }

            // ==========================================
            // 5. Áp dụng style mặc định
            // ==========================================
            ExcelStyle.SetExcelStyle(ws);

            // End marker at the last header row, one column right of the data.
            ws.Cell(headerRowsCount, nColumns + 2).Value = "☮";
        }

        /// <summary>
        ///     Splits a string on a separator (e.g., '|') and groups the parts into chunks of a specified maximum length
        ///     without breaking the separator itself.
        /// </summary>
        /// <param name="source">The source string to split.</param>
        /// <param name="maxLength">The maximum length of each chunk.</param>
        /// <param name="separator">Separator character (e.g., '|').</param>
        /// <returns>List of string chunks.</returns>
        private List<string> SplitStringIntoChunks(string source, int maxLength, char separator = '|')
        {
            var result = new List<string>();

            if (string.IsNullOrEmpty(source))
            {
                result.Add(string.Empty);
                return result;
            }

            // Split theo separator '|' và gom sao cho mỗi chunk <= maxLength
            var parts = source.Split(separator);
            var current = new StringBuilder();

            foreach (var part in parts)
            {
                // tính chiều dài khi thêm part vào current (thêm separator khi cần)
                var extra = current.Length > 0 ? part.Length + 1 : part.Length;

                // A single part longer than maxLength is still kept whole, and if current is empty
                // an empty string is added first.
                if (current.Length + extra > maxLength)
                {
                    // flush current
                    result.Add(current.ToString());
                    current.Clear();
                }

                if (current.Length > 0)
                    current.Append(separator);
                current.Append(part);
            }

            if (current.Length > 0)
                result.Add(current.ToString());

            return result;
        }

        /// <summary>
        ///     Đổ màu hướng dẫn (Color Coding) vào vùng metadata/header/data.
        /// </summary>
        private void ApplyColorCoding(IXLWorksheet ws, int metaRows, int lastRow, int lastColumn)
        {
            // Makes sure at least the row after the metadata and column B are coloured even with
            // no data.
            lastRow = Math.Max(lastRow, metaRows + 1);
            lastColumn = Math.Max(lastColumn, 2);

            // Row 1 và cột A
            var color = Color.LightCoral;
            var headerColor = ws.Range(ws.Cell(1, 1), ws.Cell(1, lastColumn));
            headerColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);
            var columnAColor = ws.Range(ws.Cell(1, 1), ws.Cell(lastRow, 1));
            columnAColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);

            // Row 2: ParameterId
            color = Color.LightCoral;
            var parameterIdColor = ws.Range(ws.Cell(2, 2), ws.Cell(2, lastColumn));
            parameterIdColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);

            // Row 3: DataType
            color = Color.SteelBlue;
            var dataTypeColor = ws.Range(ws.Cell(3, 2), ws.Cell(3, lastColumn));
            dataTypeColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);

            // Row 4: Unit
            color = Color.LightGoldenrodYellow;
            var unitColor = ws.Range(ws.Cell(4, 2), ws.Cell(4, lastColumn));
            unitColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);

            // Row 5: StorageType
            color = Color.LightGreen;
            var storageTypeColor = ws.Range(ws.Cell(5, 2), ws.Cell(5, lastColumn));
            storageTypeColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);

            // Row 6: Modifiable?
            color = Color.LightPink;
            var modifiableColor = ws.Range(ws.Cell(6, 2), ws.Cell(6, lastColumn));
            modifiableColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);

            // Row metaRows: UnitId
            color = Color.LightSeaGreen;
            var unitIdColor = ws.Range(ws.Cell(metaRows, 2), ws.Cell(metaRows, lastColumn));
            unitIdColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);

            // Dòng ngay dưới metadata
            if (ws.Name != null)
            {
                color = Color.LightSalmon;
                ws.Cell(metaRows + 1, 1).Value = MappingMark;
            }
            else
            {
                color = Color.White;
            }

            var dataColor = ws.Range(ws.Cell(metaRows + 1, 2), ws.Cell(metaRows + 1, lastColumn));
            dataColor.Style.Fill.BackgroundColor = XLColor.FromColor(color);
        }

        // Hàm lưu Settings khi bắt đầu là Path đã chọn trước đó
        private void SaveLastPath(string path)
        {
            // Failures are swallowed, so an unwritable settings file only loses the remembered
            // path.
            try
            {
                DynamicDataSettings root = null;
                if (File.Exists(AppConfig.Instance.Paths.DynamicDataSettingsPath))
                {
                    var rootJson = File.ReadAllText(AppConfig.Instance.Paths.DynamicDataSettingsPath);
                    // Reads the existing settings first so fields other than PathX are kept when
                    // saving.
                    root = Newtonsoft.Json.JsonConvert.DeserializeObject<DynamicDataSettings>(rootJson);
                }

                if (root == null)
                    root = new DynamicDataSettings();

                root.PathX = path;

                var settingJson = Newtonsoft.Json.JsonConvert.SerializeObject(root, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(AppConfig.Instance.Paths.DynamicDataSettingsPath, settingJson);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void LoadSavedPathsAndSettings()
        {
            ReadPathJson();
            ReadExcelSettings();
        }

        private void ReadPathJson()
        {
            try
            {
                if (!File.Exists(AppConfig.Instance.Paths.DynamicDataSettingsPath)) return;

                var settingJson = File.ReadAllText(AppConfig.Instance.Paths.DynamicDataSettingsPath);
                var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<DynamicDataSettings>(settingJson);
                OutputPath = settings?.PathX;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void ReadExcelSettings()
        {
            try
            {
                // A missing or invalid settings file falls back to culture index 0 and no number
                // formatting.
                var settingJson = File.ReadAllText(AppConfig.Instance.Paths.ExportExcelPath);
                var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<ExcelSettings>(settingJson);
                _cultureFormatIndex = settings?.CultureFormatIndex ?? 0;
                _tryNumberFormat = settings?.TryNumberFormat ?? false;
            }
            catch
            {
                _cultureFormatIndex = 0;
                _tryNumberFormat = false;
            }
        }

        private bool ChooseOutputPath(string fileName)
        {
            var bsPath = new BrowseSavePath();
            var picked = bsPath.BrowseSaveFile(false, fileName);
            if (!picked)
                return false;

            // SavePath is the static value set by BrowseSavePath after the user picks a file.
            OutputPath = SavePath;
            return true;
        }
    }
}
