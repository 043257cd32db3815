/*
 * Works out which Revit elements sit behind each body row of a schedule view, so the rows can be
 * exported as element id strings. GetScheduleElementsInfo collects the elements visible in the
 * schedule. It then takes one of two paths. It orders them locally from the schedule's sort and
 * group fields, or it probes the table by deleting each row in a transaction that is rolled back.
 * It probes when a sort field can't be read locally, or when a non-itemized schedule has no sort
 * fields. Both paths also report, in unDeletedRows, how many of the first two body rows can't be
 * removed. Material takeoffs use their own entry point, which returns material ids ordered by
 * name.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using LanvoRo.DynamicData.Dialogs;
using LanvoRo.Others;
using LanvoRo.LanvoRoMessageBox;

namespace LanvoRo.DynamicData.Services
{
    /// <summary>
    /// The document and schedule are set once in the constructor, and every method reads them.
    /// </summary>
    public class GetElementsForExport
    {
        private Document doc;
        private ViewSchedule viewSchedule;

        public GetElementsForExport(Document doc, ViewSchedule viewSchedule)
        {
            this.doc = doc;
            this.viewSchedule = viewSchedule;
        }

        /// <summary>
        /// Sets multiCat only for non-key schedules whose elements span more than one category. It
        /// resets unDeletedRows to zero before counting. On the local paths it returns one id per
        /// itemized row or one "|"-joined group per grouped row, and elems comes back in that same
        /// order.
        /// </summary>
        public List<string> GetScheduleElementsInfo(out List<Element> elems,
            ref int unDeletedRows, out bool multiCat)
        {
            multiCat = false;
            unDeletedRows = 0;
            List<string> elemsIdStr = new List<string>();

            ScheduleDefinition definition = viewSchedule.Definition;
            // Filtering by the view id keeps only elements visible in the schedule; link instances
            // are dropped.
            elems = new FilteredElementCollector(doc, viewSchedule.Id)
                .WhereElementIsNotElementType()
                .Where(element => !(element is RevitLinkInstance))
                .ToList();

            int sortGroupCount = definition.GetSortGroupFieldCount();

            if (definition.IsKeySchedule)
            {
                if (sortGroupCount == 1)
                {
                    // A key schedule with exactly one sort field is ordered by name with digit
                    // runs padded to ten places. For example, "Key 10" becomes "Key 0000000010"
                    // and so sorts after "Key 0000000002", where a plain string order would put it
                    // first.
                    elems = elems.OrderBy(s =>
                        // Khi sắp xếp chuổi có số, cần thêm một số 0 phía trước số đó
                        // Bên C# chỉ sắp xếp được số 0 nên mình sẽ thêm số 0 vào phía trước số. 
                        System.Text.RegularExpressions.Regex.Replace(
                            s.Name, @"(\d+)", match =>
                            match.Value.PadLeft(10, '0'))).ToList();
                }
            }
            else
            {
                List<long> categoryIds = elems.Select(ele => ele.Category.Id.Value)
                    .Distinct().ToList();
                if (categoryIds.Count > 1)
                {
                    multiCat = true;
                }
            }

            // An itemized schedule without sort fields keeps the collector order, one id per row.
            if (definition.IsItemized && sortGroupCount == 0)
            {
                elemsIdStr.AddRange(elems.Select(e => e.Id.Value.ToString()));
            }
            else if (definition.IsItemized && sortGroupCount != 0)
            {
                // If any sort field is unreadable here, the row-deletion probe takes over.
                if (!CanSortLocally(definition))
                    return GetElementInScheduleByDel(elems, ref unDeletedRows);

                // A key schedule sorted on its one field keeps the natural name order set above.
                if (!definition.IsKeySchedule || sortGroupCount != 1)
                    elems = SortElementsBySortGroupFields(definition, elems);
                elemsIdStr.AddRange(elems.Select(e => e.Id.Value.ToString()));
            }
            else if (!definition.IsItemized && sortGroupCount != 0)
            {
                if (!CanSortLocally(definition))
                    return GetElementInScheduleByDel(elems, ref unDeletedRows);
                // Each returned string holds the ids of one grouped row.
                elemsIdStr = GroupElementsBySortGroupFields(definition, elems);
            }
            else
                return GetElementInScheduleByDel(elems, ref unDeletedRows);

            // Only the local paths count locked rows here; the deletion probe counts them while it
            // walks the rows.
            GetUndeletedRows(ref unDeletedRows);

            return elemsIdStr;
        }

        /// <summary>
        /// Returns false at the first sort field that has no parameter id, is a formula, or is not
        /// an instance, type or material field. GetNativeParameterValue only reads parameters by id
        /// from the element, its type or its materials. With no sort fields it returns true.
        /// </summary>
        private bool CanSortLocally(ScheduleDefinition definition)
        {
            IList<ScheduleSortGroupField> sortFields = definition.GetSortGroupFields();
            foreach (ScheduleSortGroupField gf in sortFields)
            {
                ScheduleField field = definition.GetField(gf.FieldId);
                if (field.ParameterId == ElementId.InvalidElementId)
                    return false;
                if (field.FieldType == ScheduleFieldType.Formula)
                    return false;
                if (field.FieldType != ScheduleFieldType.Instance
                 && field.FieldType != ScheduleFieldType.ElementType
                 && field.FieldType != ScheduleFieldType.Material)
                    return false;
            }
            return true;
        }

        // Sort element theo group field (cua code sap xep local)
        // Nguyen tac:
        // 1) Sap xep theo tung sort field theo thu tu field
        // 2) Thu tu sap xep theo tang dan (ascending) hoac giam dan (descending)
        private List<Autodesk.Revit.DB.Element> SortElementsBySortGroupFields(
            ScheduleDefinition definition, List<Element> elements)
        {
            // Chains OrderBy and ThenBy across the sort fields in schedule order, taking each
            // field's own direction. An empty field list returns the input unchanged.
            IList<ScheduleSortGroupField> sortFields = definition.GetSortGroupFields();
            if (sortFields.Count == 0)
                return elements;

            IOrderedEnumerable<Element> result = null;

            // Sort element theo sort group field
            for (int i = 0; i < sortFields.Count; i++)
            {
                ScheduleSortGroupField gf = sortFields[i];
                ScheduleField field = definition.GetField(gf.FieldId);
                bool ascending = gf.SortOrder == ScheduleSortOrder.Ascending;

                // The selectors only run when ToList enumerates the ordering after the loop, so
                // each lambda keeps its own field.
                ScheduleField capturedField = field;
                Func<Element, SortValue> keySelector = e => GetNativeParameterValue(e, capturedField);

                if (i == 0)
                    result = ascending
                        ? elements.OrderBy(keySelector)
                        : elements.OrderByDescending(keySelector);
                else
                    result = ascending
                        ? result.ThenBy(keySelector)
                        : result.ThenByDescending(keySelector);
            }

            // The final tie-break by element id makes the order repeatable: ids 12 and 7 with
            // equal keys come out as 7, 12.
            result = result.ThenBy(e => e.Id.Value);

            return result.ToList();
        }

        // Lay gia tri parameter de dung cho thu tu sap xep
        private SortValue GetNativeParameterValue(Element element, ScheduleField field)
        {
            Document doc = element.Document;
            Parameter parameter = null;

            // tim parameter; a material field is read on the element's materials only
            if (field.FieldType == ScheduleFieldType.Material)
                parameter = element.GetMaterialIds(false)
                    .Select(id => GetElementParameter(doc.GetElement(id), field.ParameterId))
                    .FirstOrDefault(p => p != null && p.HasValue);
            else
                parameter = GetElementParameter(element, field.ParameterId);

            // Neu khong thay parameter trong truong hop parameter do type, dem gia tri parameter do type
            if ((parameter == null || !parameter.HasValue) && field.FieldType != ScheduleFieldType.Material)
            {
                // Only non-material fields fall back to the element's type, so a type parameter
                // shown on instance rows sorts by its type's value.
                ElementId typeId = element.GetTypeId();
                if (typeId != ElementId.InvalidElementId)
                {
                    Element type = doc.GetElement(typeId);
                    parameter = GetElementParameter(type, field.ParameterId);
                }
            }
            // Neu khong tim thay parameter tra HasValue = false de sap xep thang len dau
            if (parameter == null || !parameter.HasValue)
            {
                // A missing value sorts first in ascending order and last in descending order,
                // because SortValue ranks it below any present value.
                return new SortValue { HasValue = false };
            }
            // Dem gia tri tuong ung voi parameter
            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    // Compares the raw double in Revit's internal units, not the formatted text.
                    return new SortValue
                    {
                        HasValue = true,
                        StorageType = StorageType.Double,
                        DoubleVal = parameter.AsDouble()
                    };
                case StorageType.Integer:
                    return new SortValue
                    {
                        HasValue = true,
                        StorageType = StorageType.Integer,
                        IntVal = parameter.AsInteger()
                    };
                case StorageType.ElementId:
                    // An element-id parameter sorts by the referenced element's name. An invalid
                    // id or a missing element gives an empty string, which still counts as a
                    // value.
                    ElementId eid = parameter.AsElementId();
                    string eStr = string.Empty;
                    if (eid != ElementId.InvalidElementId)
                    {
                        Element refEl = doc.GetElement(eid);
                        if (refEl != null)
                        {
                            eStr = refEl.Name ?? string.Empty;
                        }
                    }

                    return new SortValue
                    {
                        HasValue = true,
                        StorageType = StorageType.ElementId,
                        StringVal = eStr
                    };

                case StorageType.String:
                    // If AsString is null, the formatted value string is used, then an empty
                    // string.
                    string sStr = parameter.AsString() ?? parameter.AsValueString() ?? string.Empty;
                    return new SortValue
                    {
                        HasValue = true,
                        StorageType = StorageType.String,
                        StringVal = sStr
                    };

                default:
                    // Any other storage type is treated as having no value.
                    return new SortValue { HasValue = false };
            }
        }

        // Tin tim parameter
        private static Parameter GetElementParameter(Element element, ElementId parameterId)
        {
            // Null inputs and the invalid id return null rather than throwing.
            if (element == null || parameterId == null || parameterId == ElementId.InvalidElementId)
                return null;

            long value = parameterId.Value;

            // builtin parameter (bips)
            if (value < 0)
            {
                // Negative ids are built-in parameter enum values, so they are cast and read
                // directly.
                BuiltInParameter bip = (BuiltInParameter)value;
                return element.get_Parameter(bip);
            }
            // shared parameter, project parameter, family parameter
            foreach (Parameter p in element.Parameters)
            {
                // Non-negative ids are matched against the element's own parameters, which covers
                // shared, project and family parameters.
                if (p.Id.Value == parameterId.Value)
                    return p;
            }
            // khong tim thay -> ParameterElement
            ParameterElement paramElem = element.Document.GetElement(parameterId) as ParameterElement;
            // When no parameter on the element matches, the id is looked up as a ParameterElement
            // and read through its definition.
            if (paramElem != null)
            {
                Definition definition = paramElem.GetDefinition();
                if (definition != null)
                {
                    return element.get_Parameter(definition);
                }
            }

            return null;
        }

        // Nhom element (chua sort) - cung sort gia tri thi nhom vao cung nhom (nhom bang chuoi gia tri)
        private List<string> GroupElementsBySortGroupFields(
            ScheduleDefinition definition, List<Element> elements)
        {
            // Computes each element's key list once, sorts with the same chain as
            // SortElementsBySortGroupFields, then splits the sorted run into clusters of equal
            // keys. For example, ids 5, 3, 9 with keys A, A, B become "3|5" and "9".
            IList<ScheduleSortGroupField> sortFields = definition.GetSortGroupFields();
            // With no sort fields, an empty list is returned and the caller's list is left as it
            // was.
            if (sortFields.Count == 0)
                return new List<string>();

            // tinh sortKey tren tung element, sau do sort sortKey
            var sortKeys = elements.Select(e =>
            {
                List<SortValue> keys = sortFields.Select(sf =>
                {
                    ScheduleField field = definition.GetField(sf.FieldId);
                    return GetNativeParameterValue(e, field);
                }).ToList();
                return (element: e, keys);
            }).ToList();
            // Sau khi tinh sortKey, sap xep sortKey theo thu tu tang dan uu tien so be len dau
            IOrderedEnumerable<(Element element, List<SortValue> keys)> sortedKeys = null;
            for (int i = 0; i < sortFields.Count; i++)
            {
                int fieldIdx = i;
                bool asc = sortFields[i].SortOrder == ScheduleSortOrder.Ascending;
                if (i == 0)
                    sortedKeys = asc
                        ? sortKeys.OrderBy(x => x.keys[fieldIdx])
                        : sortKeys.OrderByDescending(x => x.keys[fieldIdx]);
                else
                    sortedKeys = asc
                        ? sortedKeys.ThenBy(x => x.keys[fieldIdx])
                        : sortedKeys.ThenByDescending(x => x.keys[fieldIdx]);
            }
            // The id tie-break also orders ids ascending within each cluster.
            sortedKeys = sortedKeys.ThenBy(x => x.element.Id.Value);

            // cung gia tri sort thi nhom lai voi nhau
            // Doi voi cung gia tri thi sap xep theo thu tu uu tien so be o phia truoc
            List<(Element element, List<SortValue> keys)> sorted = sortedKeys.ToList();
            // Clearing and refilling mutates the list the caller passed as elems, so the caller
            // sees the grouped order.
            elements.Clear();
            elements.AddRange(sorted.Select(x => x.element));

            List<string> clusters = new List<string>();
            List<string> elementsInCluster = new List<string>();
            List<SortValue> lastKey = null;

            // group cac Id cung sortKeys thanh chuoi, ngan cach giua Id bang "|"
            for (int i = 0; i < sorted.Count; i++)
            {
                List<SortValue> key = sorted[i].keys;
                string idStr = sorted[i].element.Id.Value.ToString();

                // lastKey is only updated when a cluster starts, so each member is compared to the
                // cluster's first key, using SortValue's tolerance for doubles.
                if (lastKey != null && CompositeKeysEqual(lastKey, key))
                {
                    elementsInCluster.Add(idStr);
                }
                else
                {
                    // Skips the flush on the first element, when no cluster has been started.
                    if (elementsInCluster.Count > 0)
                        clusters.Add(string.Join("|", elementsInCluster));
                    elementsInCluster = new List<string> { idStr };
                    lastKey = key;
                }
            }
            // Flushes the final cluster, which the loop never closes itself.
            if (elementsInCluster.Count > 0)
                clusters.Add(string.Join("|", elementsInCluster));

            return clusters;
        }

        // So sanh hai bo sortKey
        private static bool CompositeKeysEqual(List<SortValue> first, List<SortValue> second)
        {
            // Keys are equal only when every position compares as zero. Both lists come from the
            // same field list, so their lengths match.
            if (first.Count != second.Count)
                return false;
            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].CompareTo(second[i]) != 0)
                    return false;
            }
            return true;
        }

        // Struct chua info gia tri sort
        private struct SortValue : IComparable, IComparable<SortValue>
        {
            public bool HasValue;
            /// <summary>
            /// Chooses which value field CompareTo reads; the switch uses this instance's storage
            /// type only.
            /// </summary>
            public StorageType StorageType;
            public double DoubleVal;
            public int IntVal;
            public string StringVal;

            // So sanh bien struct
            public int CompareTo(SortValue other)
            {
                // Two missing values are equal, and a missing value is less than any present one.
                if (!HasValue && !other.HasValue) return 0;
                if (!HasValue) return -1;
                if (!other.HasValue) return 1;

                switch (StorageType)
                {
                    case StorageType.Double:
                        // Doubles within 0.000001 count as equal, so 1.0000004 and 1.0 compare as
                        // 0 and fall into the same group.
                        double diff = DoubleVal - other.DoubleVal;
                        return Math.Abs(diff) < 0.000001 ? 0 : (diff > 0 ? 1 : -1);
                    case StorageType.Integer:
                        return IntVal.CompareTo(other.IntVal);
                    // Strings and element names are compared ordinally, ignoring case, so "door"
                    // and "Door" group together.
                    default:
                        return string.Compare(StringVal ?? string.Empty, other.StringVal ?? string.Empty,
                            StringComparison.OrdinalIgnoreCase);
                }
            }

            // So sanh object cua struct
            public int CompareTo(object obj)
            {
                // Anything that is not a SortValue, including null, sorts before this value.
                SortValue other;
                if (obj is SortValue)
                    other = (SortValue)obj;
                else
                    return 1;
                return CompareTo(other);
            }
        }

        // Dem cac dong dau khong the delete
        private void GetUndeletedRows(ref int unDeletedRows)
        {
            // Only body rows 0 and 1 are counted when they can't be removed, so the count added is
            // between 0 and 2. With headers shown, a total of 2 drops to 1. The value is added to
            // whatever unDeletedRows already holds.
            TableSectionData tableData = viewSchedule.GetTableData().GetSectionData(SectionType.Body);
            int rowsCount = tableData.NumberOfRows;

            for (int i = 0; i < rowsCount; i++)
            {
                if (!tableData.CanRemoveRow(i))
                {
                    if (i == 0 || i == 1)
                        unDeletedRows++;
                }
            }

            if (viewSchedule.Definition.ShowHeaders == true && unDeletedRows > 1)
            {
                unDeletedRows = unDeletedRows - 1;
            }
        }

        /// <summary>
        /// Each removable row is deleted inside a transaction, the view is collected again, and the
        /// original ids that vanished are recorded; the rollback then restores the row. Locked rows
        /// beyond the first two, and rows whose removal hides nothing, add an empty string, so the
        /// result keeps one entry per row after the locked top rows.
        /// </summary>
        private List<string> GetElementInScheduleByDel(List<Element> elems, ref int unDeletedRows)
        {
            //This code is to transaction by deleting and get element

            ProcessBarWindow processWindow = new ProcessBarWindow();
            List<string> result = new List<string>();
            // Luu element ban dau bang Id
            List<string> idElems = elems.Select(el => el.Id.Value.ToString()).ToList();

            try
            {
                TableSectionData tableData = viewSchedule.GetTableData().GetSectionData(SectionType.Body);
                int rowsCount = tableData.NumberOfRows;
                processWindow.Show();
                // A minimum of 1 keeps the maximum non-zero. Since Maximum is a double, the
                // percent below uses floating division.
                processWindow.ProgressBar.Maximum = Math.Max(1, rowsCount);
                for (int i = 0; i < rowsCount; i++)
                {
                    // Pumps the WPF dispatcher so the progress window can repaint and the cancel
                    // request can be seen on this thread.
                    DispatcherHelper.DoEvents();
                    if (processWindow.IsCancellationRequested)
                        break;
                    // For example, row 50 of 200 shows 25%.
                    double percent = Math.Round((i / processWindow.ProgressBar.Maximum) * 100);
                    processWindow.TbPercent.Text = percent.ToString() + "%";
                    processWindow.ProgressBar.Value = i;
                    // Rows 0 and 1 are counted as locked; a later locked row still needs an entry,
                    // so it gets an empty string.
                    if (!tableData.CanRemoveRow(i))
                    {
                        if (i == 0 || i == 1)
                            unDeletedRows += 1;
                        else
                            result.Add(string.Empty);
                    }
                    else
                    {
                        using (Autodesk.Revit.DB.Transaction trans = new Transaction(doc, "TempRemoveRow"))
                        {
                            trans.Start();
                            FailureHandlingOptions failOptions = trans.GetFailureHandlingOptions();
                            // Failures raised by the trial deletion are passed to
                            // DeleteWarningSuper.
                            failOptions.SetFailuresPreprocessor(new DeleteWarningSuper());
                            trans.SetFailureHandlingOptions(failOptions);
                            using (SubTransaction sub = new SubTransaction(doc))
                            {
                                sub.Start();
                                tableData.RemoveRow(i);
                                sub.Commit();
                            }

                            // Re-collecting after the removal shows which elements the deleted row
                            // carried.
                            List<Element> elements = new FilteredElementCollector(doc, viewSchedule.Id)
                                .WhereElementIsNotElementType()
                               .Where(element => !(element is RevitLinkInstance))
                               .ToList();
                            HashSet<string> remainIds = new HashSet<string>(elements.Select(el => el.Id.Value.ToString()));

                            // For example, with starting ids 3, 5 and 9, if only 9 remains after a
                            // removal, the row is recorded as "3|5".
                            List<string> removedIds = idElems
                                .Where(id => !remainIds.Contains(id))
                                .ToList();
                            // Khong xoa duoc nhung moi element deu xuat hien o chu khac
                            if (!removedIds.Any())
                            {
                                result.Add(string.Empty);
                                // Rolling back restores the row, so each index i refers to the
                                // unchanged table.
                                trans.RollBack();
                                continue;
                            }

                            result.Add(string.Join("|", removedIds));
                            trans.RollBack();
                        }
                    }
                }

                // Cancelling returns an empty list, but unDeletedRows keeps whatever was counted
                // before the cancel.
                if (processWindow.IsCancellationRequested)
                {
                    // Khong dem row -> tra ve list trong
                    result.Clear();
                }
                else if (viewSchedule.Definition.ShowHeaders == true && unDeletedRows > 1)
                {
                    unDeletedRows = unDeletedRows - 1;
                }
            }
            catch (Exception ex)
            {
                // Errors are shown and the caller receives an empty list, as on cancel.
                MyMsgBox.Show(ex.ToString(), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                // The list is emptied so the caller never gets a partial row mapping.
                result.Clear();
            }
            finally
            {
                // Errors from closing the window are ignored, so they can't replace the result.
                try { processWindow.Close(); } catch { }
            }

            return result;
        }

        // Doi voi truong hop Takeoff
        // Lay ra element
        public List<string> GetElementIdMaterialTakeOff(out List<Element> elems, ref int unDeletedRows)
        {
            // Collects the non-material elements visible in the takeoff, then replaces them with
            // their distinct materials ordered by name.
            unDeletedRows = 0;
            // To make sure the schedule not showup list material
            // Kiem tra de chi them nhung dong chi co material
            elems = new FilteredElementCollector(doc, viewSchedule.Id)
                .WhereElementIsNotElementType()
                .Where(element => !(element is Autodesk.Revit.DB.Material))
                .Where(element => !(element is RevitLinkInstance))
                .ToList();

            // The materials of all collected elements are made unique by numeric id value.
            List<ElementId> materialIds = elems
                .SelectMany(ele => ele.GetMaterialIds(false))
                .DistinctBy(id => id.Value)
                .ToList();

            elems = materialIds
                .Select(doc.GetElement)
                .OrderBy(ele => ele.Name)
                .ToList();

            // To ke unDeleteRow
            TableSectionData tableData = viewSchedule.GetTableData().GetSectionData(SectionType.Body);
            // Counts locked rows 0 and 1 with the same header adjustment as GetUndeletedRows.
            int rowsCount = tableData.NumberOfRows;

            for (int i = 0; i < rowsCount; i++)
            {
                if (!tableData.CanRemoveRow(i))
                {
                    if (i == 0 || i == 1)
                        unDeletedRows++;
                }
            }

            if (viewSchedule.Definition.ShowHeaders == true && unDeletedRows > 1)
            {
                unDeletedRows = unDeletedRows - 1;
            }

            // Ids here come from ElementId.ToString, while the other methods use Value.ToString.
            return elems.Select(ele => ele.Id.ToString()).ToList();
        }

        // Dung de fix thread block
        public static class DispatcherHelper
        {
            [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand,
                Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
            public static void DoEvents()
            {
                // Pushes a nested frame that runs pending dispatcher work. The Background-priority
                // callback only ends the frame after the higher-priority work queued ahead of it
                // has run.
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                    new DispatcherOperationCallback(ExitFrame), frame);
                Dispatcher.PushFrame(frame);
            }

            /// <summary>
            /// Setting Continue to false makes PushFrame return.
            /// </summary>
            private static object? ExitFrame(object frame)
            {
                ((DispatcherFrame)frame).Continue = false;
                return null;
            }
        }
    }
}
