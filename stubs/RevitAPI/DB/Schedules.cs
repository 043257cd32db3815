// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): schedules, their definition and table cells.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        private TableData _tableData;

        public ViewSchedule() : base(ViewType.Schedule) { Definition = new ScheduleDefinition(this); }

        public ScheduleDefinition Definition { get; }
        /// <summary>
        /// Both flags are settable in this stub, but in Revit they are read-only and say what kind
        /// of schedule the view is.
        /// </summary>
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => Add(document, categoryId, false);

        public static ViewSchedule CreateKeySchedule(Document document, ElementId categoryId) => Add(document, categoryId, true);

        private static ViewSchedule Add(Document document, ElementId categoryId, bool isKey)
        {
            var schedule = document.AddElement(new ViewSchedule());
            schedule.Definition.CategoryId = categoryId ?? ElementId.InvalidElementId;
            schedule.Definition.IsKeySchedule = isKey;
            string category = categoryId != null && categoryId != ElementId.InvalidElementId
                ? Category.GetCategory(document, (BuiltInCategory)(int)categoryId.Value).Name : "Multi-Category";
            string baseName = category + (isKey ? " Key Schedule" : " Schedule");
            var names = new HashSet<string>(document.Elements.OfType<ViewSchedule>().Select(s => s.Name));
            string name = baseName;
            for (int n = 2; names.Contains(name); n++) name = baseName + " " + n;
            schedule.Name = name;
            return schedule;
        }

        public TableData GetTableData() => _tableData ??= new TableData(this);

        public string GetCellText(SectionType sectionType, int row, int column) => GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        // True when a shown field holds an image parameter.
        public bool HasImageField() => Definition.VisibleFields().Any(f => f.DataType?.TypeId.Contains("image") == true);

        // Elements the schedule lists: of its category, not types, passing its filters.
        internal IEnumerable<Element> ScheduledElements()
        {
            if (Definition.IsKeySchedule) return Enumerable.Empty<Element>();
            var categoryId = Definition.CategoryId;
            return Document.Elements.Where(e => !(e is ElementType) && !(e is View) && e.Category != null
                    && (categoryId == ElementId.InvalidElementId || e.Category.Id == categoryId))
                .Where(e => Definition.Filters.All(f => f.Passes(Definition.GetField(f.FieldId)?.ValueText(e))));
        }
    }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public class SchedulableField
    {
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        internal string Name { get; set; }
        internal ForgeTypeId DataType { get; set; }
        public string GetName(Document document) => Name;
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private List<ScheduleSortGroupField> _sortGroup = new List<ScheduleSortGroupField>();
        private int _nextFieldId;
        private bool _showHeaders = true, _showGrandTotal, _showTitle = true, _isItemized = true;
        internal readonly List<ScheduleFilter> Filters = new List<ScheduleFilter>();

        internal ScheduleDefinition(ViewSchedule schedule) { _schedule = schedule; }

        private Document Doc => _schedule.Document;

        public ElementId CategoryId { get; internal set; } = ElementId.InvalidElementId;
        public bool IsKeySchedule { get; internal set; }
        public bool IsMaterialTakeoff { get; internal set; }
        /// <summary>
        /// These setters, AddField, the sort and group setters and AddFilter only log an undo step
        /// and need no open transaction. Revit throws when a document is changed outside a
        /// transaction.
        /// </summary>
        public bool ShowHeaders { get => _showHeaders; set { var old = _showHeaders; _showHeaders = value; Undoable(() => _showHeaders = old); } }
        public bool ShowGrandTotal { get => _showGrandTotal; set { var old = _showGrandTotal; _showGrandTotal = value; Undoable(() => _showGrandTotal = old); } }
        public bool ShowTitle { get => _showTitle; set { var old = _showTitle; _showTitle = value; Undoable(() => _showTitle = old); } }
        public bool IsItemized { get => _isItemized; set { var old = _isItemized; _isItemized = value; Undoable(() => _isItemized = old); } }

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.FirstOrDefault(f => f.FieldId == fieldId);

        // Fields the schedule could show: the parameters its elements and their types carry.
        public IList<SchedulableField> GetSchedulableFields()
        {
            var result = new List<SchedulableField>();
            if (IsKeySchedule)
            {
                result.Add(new SchedulableField(ScheduleFieldType.Instance, ElementId.InvalidElementId) { Name = "Key Name" });
                return result;
            }
            result.Add(new SchedulableField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ID_PARAM)) { Name = "Element ID" });
            result.Add(new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId) { Name = "Count" });
            // Fields come only from the parameters on elements already in the document, so a
            // document with no elements of the category offers just Element ID and Count. Revit
            // lists a category's schedulable fields even when no elements exist.
            var elements = Doc.Elements.Where(e => !(e is ElementType) && !(e is View) && e.Category != null
                && (CategoryId == ElementId.InvalidElementId || e.Category.Id == CategoryId)).ToList();
            void Collect(IEnumerable<Element> owners, ScheduleFieldType type)
            {
                foreach (var p in owners.SelectMany(o => o.Parameters))
                    if (p.Id != ElementId.InvalidElementId && !result.Any(r => r.FieldType == type && r.ParameterId == p.Id))
                        result.Add(new SchedulableField(type, p.Id) { Name = p.Definition.Name, DataType = p.Definition.GetDataType() });
            }
            Collect(elements, ScheduleFieldType.Instance);
            Collect(elements.Select(e => Doc.GetElement(e.GetTypeId())).Where(t => t != null).Distinct(), ScheduleFieldType.ElementType);
            return result;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var field = new ScheduleField(this, new ScheduleFieldId(_nextFieldId++), schedulableField);
            _fields.Add(field);
            Doc?.Undoable(() => _fields.Remove(field));
            return field;
        }

        /// <summary>
        /// A pair that is not schedulable still becomes a field here, named after the parameter id.
        /// Revit rejects a field that is not schedulable with an ArgumentException.
        /// </summary>
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) =>
            AddField(GetSchedulableFields().FirstOrDefault(s => s.FieldType == fieldType && s.ParameterId == parameterId)
                ?? new SchedulableField(fieldType, parameterId) { Name = parameterId.ToString() });

        public int GetSortGroupFieldCount() => _sortGroup.Count;
        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sortGroup.ToList();

        public void SetSortGroupFields(IList<ScheduleSortGroupField> fields)
        {
            var old = _sortGroup;
            _sortGroup = fields.ToList();
            Doc?.Undoable(() => _sortGroup = old);
        }

        public void AddSortGroupField(ScheduleSortGroupField field) => SetSortGroupFields(_sortGroup.Append(field).ToList());
        public void ClearSortGroupFields() => SetSortGroupFields(new List<ScheduleSortGroupField>());

        public void AddFilter(ScheduleFilter filter)
        {
            Filters.Add(filter);
            Doc?.Undoable(() => Filters.Remove(filter));
        }

        internal IEnumerable<ScheduleField> VisibleFields() => _fields.Where(f => !f.IsHidden);

        internal void Undoable(Action undo) => Doc?.Undoable(undo);
    }

    public class ScheduleField
    {
        private readonly ScheduleDefinition _definition;
        private readonly SchedulableField _source;
        private bool _isHidden;
        private FormatOptions _formatOptions = new FormatOptions();

        internal ScheduleField(ScheduleDefinition definition, ScheduleFieldId id, SchedulableField source)
        {
            _definition = definition;
            FieldId = id;
            _source = source;
            ColumnHeading = source.Name;
        }

        public ScheduleFieldId FieldId { get; }
        public ElementId ParameterId => _source.ParameterId;
        public ScheduleFieldType FieldType => _source.FieldType;
        /// <summary>
        /// DisplayType, ColumnHeading and SetFormatOptions change without an undo entry, so a
        /// rolled-back transaction keeps the new values. In Revit, a rollback restores them.
        /// </summary>
        public ScheduleFieldDisplayType DisplayType { get; set; } = ScheduleFieldDisplayType.Standard;
        public string ColumnHeading { get; set; }
        internal ForgeTypeId DataType => _source.DataType;

        public bool IsHidden
        {
            get => _isHidden;
            set { bool old = _isHidden; _isHidden = value; _definition.Undoable(() => _isHidden = old); }
        }

        public string GetName() => _source.Name;
        public SchedulableField GetSchedulableField() => _source;
        public FormatOptions GetFormatOptions() => _formatOptions;
        public void SetFormatOptions(FormatOptions options) => _formatOptions = options;

        // The text the schedule shows for this field on an element.
        internal string ValueText(Element element)
        {
            if (ParameterId == new ElementId(BuiltInParameter.ID_PARAM)) return element.Id.ToString();
            if (FieldType == ScheduleFieldType.Count) return "1";
            Element owner = FieldType == ScheduleFieldType.ElementType ? element.Document.GetElement(element.GetTypeId()) : element;
            var p = owner?.Parameters.FirstOrDefault(x => x.Id == ParameterId);
            if (p == null) return "";
            if (p.StorageType == StorageType.Double && !_formatOptions.UseDefault && _formatOptions.UnitTypeId != null)
                return Math.Round(UnitUtils.ConvertFromInternalUnits(p.AsDouble(), _formatOptions.UnitTypeId), 6).ToString(CultureInfo.InvariantCulture);
            return p.AsValueString() ?? "";
        }
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowBlankLine { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowFooterCount { get; set; }
        public bool ShowFooterTitle { get; set; }
        public bool ShowHeader { get; set; }
    }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType, (object)value) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType, (object)value) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType, (object)value) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType, (object)value) { }

        private ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, object value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            Value = value;
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        internal object Value { get; }

        internal bool Passes(string text)
        {
            text ??= "";
            string v = Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
            bool numbers = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                           & double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var b);
            int cmp = numbers ? a.CompareTo(b) : string.Compare(text, v, StringComparison.OrdinalIgnoreCase);
            switch (FilterType)
            {
                case ScheduleFilterType.Equal: return cmp == 0;
                case ScheduleFilterType.NotEqual: return cmp != 0;
                case ScheduleFilterType.GreaterThan: return cmp > 0;
                case ScheduleFilterType.GreaterThanOrEqual: return cmp >= 0;
                case ScheduleFilterType.LessThan: return cmp < 0;
                case ScheduleFilterType.LessThanOrEqual: return cmp <= 0;
                case ScheduleFilterType.Contains: return text.Contains(v, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotContains: return !text.Contains(v, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.BeginsWith: return text.StartsWith(v, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(v, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.EndsWith: return text.EndsWith(v, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotEndsWith: return !text.EndsWith(v, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.HasValue: return text.Length > 0;
                case ScheduleFilterType.HasNoValue: return text.Length == 0;
                default: return true;
            }
        }
    }

    public class TableData
    {
        private readonly Dictionary<SectionType, TableSectionData> _sections = new Dictionary<SectionType, TableSectionData>();

        internal TableData(ViewSchedule schedule)
        {
            var header = new TableSectionData(null);
            header.InsertColumn(0);
            header.InsertRow(0);
            header.SetCellText(0, 0, schedule.Name);
            _sections[SectionType.Header] = header;
            _sections[SectionType.Body] = new TableSectionData(schedule);
        }

        public TableSectionData GetSectionData(SectionType sectionType) =>
            _sections.TryGetValue(sectionType, out var s) ? s : _sections[sectionType] = new TableSectionData(null);
    }

    public class TableMergedCell
    {
        public TableMergedCell() { }
        public TableMergedCell(int top, int left, int bottom, int right) { Top = top; Left = left; Bottom = bottom; Right = right; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
    }

    // A section's cells. The body of an element schedule is rebuilt from the document on each read.
    public class TableSectionData
    {
        private const double DefaultWidth = 0.1, DefaultHeight = 0.02;
        private readonly ViewSchedule _schedule;
        private List<List<string>> _cells = new List<List<string>>();
        private List<List<ElementId>> _rowElements = new List<List<ElementId>>();
        private readonly List<double> _widths = new List<double>();
        private readonly List<double> _heights = new List<double>();
        private readonly Dictionary<(int, int), TableCellStyle> _styles = new Dictionary<(int, int), TableCellStyle>();
        private readonly Dictionary<(int, int), ElementId> _images = new Dictionary<(int, int), ElementId>();
        private readonly List<TableMergedCell> _merged = new List<TableMergedCell>();

        internal TableSectionData(ViewSchedule schedule) { _schedule = schedule; }

        public int NumberOfRows { get { Sync(); return _cells.Count; } }
        public int NumberOfColumns { get { Sync(); return _widths.Count; } }
        public int FirstRowNumber => 0;
        public int FirstColumnNumber => 0;

        public string GetCellText(int row, int column)
        {
            Sync();
            CheckCell(row, column);
            return _cells[row][column];
        }

        /// <summary>
        /// Cell text, widths, heights, styles, images and merges change without an undo entry, so
        /// rolling back a transaction keeps them; Revit restores them on rollback. Text written
        /// into an element schedule's body is lost at the next read, because Sync rebuilds the
        /// cells.
        /// </summary>
        public void SetCellText(int row, int column, string text)
        {
            Sync();
            CheckCell(row, column);
            _cells[row][column] = text ?? "";
        }

        public void InsertRow(int index)
        {
            Sync();
            if (index < 0 || index > _cells.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            _cells.Insert(index, Enumerable.Repeat("", _widths.Count).ToList());
            _rowElements.Insert(index, new List<ElementId>());
            _heights.Insert(index, DefaultHeight);
        }

        public void InsertColumn(int index)
        {
            Sync();
            if (index < 0 || index > _widths.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            foreach (var row in _cells) row.Insert(index, "");
            _widths.Insert(index, DefaultWidth);
        }

        // Element rows and key rows can go; the last row of a section, headings and totals cannot.
        public bool CanRemoveRow(int row)
        {
            Sync();
            if (row < 0 || row >= _cells.Count) return false;
            return _schedule != null ? _rowElements[row].Count > 0 : _cells.Count > 1;
        }

        public bool CanRemoveColumn(int column) { Sync(); return _schedule == null && _widths.Count > 1 && column >= 0 && column < _widths.Count; }

        // Removing a body row deletes the elements it lists.
        public void RemoveRow(int row)
        {
            if (!CanRemoveRow(row)) throw new Autodesk.Revit.Exceptions.ArgumentException("The row cannot be removed.");
            if (_schedule != null) { _schedule.Document.Delete(_rowElements[row].ToList()); return; }
            _cells.RemoveAt(row);
            _rowElements.RemoveAt(row);
            _heights.RemoveAt(row);
        }

        public void RemoveColumn(int column)
        {
            if (!CanRemoveColumn(column)) throw new Autodesk.Revit.Exceptions.ArgumentException("The column cannot be removed.");
            foreach (var r in _cells) r.RemoveAt(column);
            _widths.RemoveAt(column);
        }

        public double GetColumnWidth(int column) { Sync(); return _widths[column]; }

        public void SetColumnWidth(int column, double width)
        {
            Sync();
            if (column < 0 || column >= _widths.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("column");
            _widths[column] = width;
        }

        public double GetRowHeight(int row) { Sync(); return _heights[row]; }

        public void SetRowHeight(int row, double height)
        {
            Sync();
            if (row < 0 || row >= _heights.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("row");
            _heights[row] = height;
        }

        public TableCellStyle GetTableCellStyle(int row, int column) =>
            _styles.TryGetValue((row, column), out var s) ? s.Copy() : new TableCellStyle();

        public void SetCellStyle(int row, int column, TableCellStyle style) => _styles[(row, column)] = style.Copy();

        public void InsertImage(int row, int column, ElementId imageTypeId)
        {
            CheckCell(row, column);
            _images[(row, column)] = imageTypeId;
        }

        public ElementId GetImageOnCell(int row, int column) => _images.TryGetValue((row, column), out var id) ? id : ElementId.InvalidElementId;

        public void MergeCells(TableMergedCell mergedCell) => _merged.Add(mergedCell);

        public TableMergedCell GetMergedCell(int row, int column) =>
            _merged.FirstOrDefault(m => row >= m.Top && row <= m.Bottom && column >= m.Left && column <= m.Right)
            ?? new TableMergedCell(row, column, row, column);

        private void CheckCell(int row, int column)
        {
            if (row < 0 || row >= _cells.Count || column < 0 || column >= _widths.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("row/column");
        }

        // Rebuilds the body: headings and a spacer row, one row per element (or per group when
        // not itemized), then the grand total.
        private void Sync()
        {
            if (_schedule == null) return;
            var def = _schedule.Definition;
            var fields = def.VisibleFields().ToList();
            int columns = Math.Max(1, fields.Count);
            var rows = new List<List<string>>();
            var rowElements = new List<List<ElementId>>();
            void Add(IEnumerable<string> cells, IEnumerable<ElementId> ids)
            {
                var list = cells.ToList();
                while (list.Count < columns) list.Add("");
                rows.Add(list);
                rowElements.Add(ids.ToList());
            }
            if (def.ShowHeaders) Add(fields.Select(f => f.ColumnHeading ?? f.GetName()), new ElementId[0]);
            Add(new string[0], new ElementId[0]);

            var elements = _schedule.ScheduledElements().ToList();
            var sortFields = def.GetSortGroupFields().Select(s => (s, f: def.GetField(s.FieldId))).Where(x => x.f != null).ToList();
            IOrderedEnumerable<Element> ordered = elements.OrderBy(e => 0);
            foreach (var (s, f) in sortFields)
                ordered = s.SortOrder == ScheduleSortOrder.Ascending
                    ? ordered.ThenBy(e => f.ValueText(e), CellComparer.Instance)
                    : ordered.ThenByDescending(e => f.ValueText(e), CellComparer.Instance);
            var groups = def.IsItemized
                ? ordered.Select(e => new List<Element> { e }).ToList()
                : ordered.GroupBy(e => string.Join("\u0001", sortFields.Select(x => x.f.ValueText(e)))).Select(g => g.ToList()).ToList();
            foreach (var g in groups)
                Add(fields.Select(f =>
                {
                    if (f.FieldType == ScheduleFieldType.Count) return g.Count.ToString();
                    var values = g.Select(f.ValueText).Distinct().ToList();
                    return values.Count == 1 ? values[0] : "";
                }), g.Select(e => e.Id));
            if (def.ShowGrandTotal) Add(new[] { "Grand total: " + elements.Count }, new ElementId[0]);

            while (_widths.Count < columns) _widths.Add(DefaultWidth);
            if (_widths.Count > columns) _widths.RemoveRange(columns, _widths.Count - columns);
            while (_heights.Count < rows.Count) _heights.Add(DefaultHeight);
            if (_heights.Count > rows.Count) _heights.RemoveRange(rows.Count, _heights.Count - rows.Count);
            _cells = rows;
            _rowElements = rowElements;
        }

        private sealed class CellComparer : IComparer<string>
        {
            public static readonly CellComparer Instance = new CellComparer();
            public int Compare(string x, string y) =>
                double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var b)
                    ? a.CompareTo(b) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class TableCellStyleOverrideOptions
    {
        public bool Bold { get; set; }
        public bool Italics { get; set; }
        public bool Underline { get; set; }
        public bool Font { get; set; }
        public bool FontSize { get; set; }
        public bool FontColor { get; set; }
        public bool BackgroundColor { get; set; }
        public bool HorizontalAlignment { get; set; }
        public bool VerticalAlignment { get; set; }
    }

    public class TableCellStyle
    {
        private TableCellStyleOverrideOptions _overrides = new TableCellStyleOverrideOptions();

        public bool IsFontBold { get; set; }
        public bool IsFontItalic { get; set; }
        public bool IsFontUnderline { get; set; }
        public string FontName { get; set; } = "Arial";
        public double TextSize { get; set; } = 10;
        public Color TextColor { get; set; } = new Color(0, 0, 0);
        public Color BackgroundColor { get; set; } = new Color(255, 255, 255);
        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; }
        public VerticalAlignmentStyle FontVerticalAlignment { get; set; } = VerticalAlignmentStyle.Middle;

        public TableCellStyleOverrideOptions GetCellStyleOverrideOptions() => _overrides.MemberwiseCloneOptions();
        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions options) => _overrides = options.MemberwiseCloneOptions();

        internal TableCellStyle Copy()
        {
            var copy = (TableCellStyle)MemberwiseClone();
            copy._overrides = _overrides.MemberwiseCloneOptions();
            return copy;
        }
    }

    internal static class OverrideOptionsExtensions
    {
        internal static TableCellStyleOverrideOptions MemberwiseCloneOptions(this TableCellStyleOverrideOptions o) => new TableCellStyleOverrideOptions
        {
            Bold = o.Bold, Italics = o.Italics, Underline = o.Underline, Font = o.Font, FontSize = o.FontSize,
            FontColor = o.FontColor, BackgroundColor = o.BackgroundColor, HorizontalAlignment = o.HorizontalAlignment, VerticalAlignment = o.VerticalAlignment
        };
    }
}
