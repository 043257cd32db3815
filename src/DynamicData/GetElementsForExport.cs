/*
 * Maps the body rows of a Revit schedule view to the element ids and names shown in them,
 * returning two parallel string lists plus a count of leading rows that cannot be removed.
 * GetScheduleElementsInfo collects the elements visible in the schedule and tries three routes in
 * turn: reading a temporarily unhidden element-id column, taking collector order directly for
 * ungrouped itemized schedules, or deleting each row and seeing which elements leave the view.
 * Material takeoffs use a separate path that lists the distinct materials sorted by name. No
 * transaction opened here is committed, so the schedule is left as it was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using LanvoRo.DynamicData.Dialogs;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Others;
using System.Windows.Threading;
using System.Security.Permissions;
using System.Text.RegularExpressions;

namespace LanvoRo.DynamicData;

public class GetElementsForExport
{
    /// <summary>
    /// Matches the first run of digits in a cell text; NormalizeElementId uses it to pull an id out
    /// of the id column.
    /// </summary>
    private static readonly Regex ElementIdRegex = new(@"\d+", RegexOptions.Compiled);

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private Document doc;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private ViewSchedule viewSchedule;

    /// <summary>
    /// The collectors later scope to viewSchedule.Id inside doc, so the schedule must belong to
    /// this document.
    /// </summary>
    public GetElementsForExport(Document doc, ViewSchedule viewSchedule)
    {
        this.doc = doc;
        this.viewSchedule = viewSchedule;
    }

    /// <summary>
    /// In the deletion route an Ids entry may hold several ids joined by "|", or an empty string
    /// for a row that could not be resolved. multiCat is set only for non-key schedules whose
    /// elements span more than one category.
    /// </summary>
    public (List<string>, List<string>) GetScheduleElementsInfo(out List<Element> elems, out bool multiCat, out int unDeletedRows)
    {
        multiCat = false;
        unDeletedRows = 0;

        var Ids = new List<string>();
        var names = new List<string>();

        var def = viewSchedule.Definition;

        // A view-scoped collector returns only the elements that appear in the schedule; link
        // instances are dropped.
        elems = new FilteredElementCollector(doc, viewSchedule.Id).WhereElementIsNotElementType().Where(element => element is not RevitLinkInstance).ToList();

        var sortGroup = def.GetSortGroupFieldCount();

        // Key schedule. the order is different.
        if (def.IsKeySchedule)
        {
            // Natural sort for a key schedule with exactly one sort/group field: every digit run
            // is padded to 10 digits, so "Key 2" becomes "Key 0000000002" and sorts before "Key
            // 0000000010".
            if (sortGroup == 1) elems = elems.OrderBy(s => Regex.Replace(s.Name, @"(\d+)", match => match.Value.PadLeft(10, '0'))).ToList();
        }
        else
        {
            // Check having more than one category
            var categoryIds = elems.Select(ele => ele.Category.Id.Value).Distinct().ToList();

            if (categoryIds.Count > 1) multiCat = true;
        }

        // The id-column route comes first; on success it has already set unDeletedRows and its
        // lists are returned as they are. It returns false for key schedules.
        if (def.IsItemized && TryGetScheduleElementIdsFromTemporaryField(elems, ref unDeletedRows, out Ids, out names)) return (Ids, names);

        // The structure of the itemized schedule with grouping is different, especially regarding the hidden and blank lines.
        if (def.IsItemized && sortGroup == 0)
        {
            // Without grouping, collector order is taken as row order, one row per element.
            Ids.AddRange(elems.Select(e => e.Id.Value.ToString()));
            names.AddRange(elems.Select(e => $"({e.Id})-({e.Name})"));
        }
        else
        {
            // Non-itemized or grouped schedules fall through to row-deletion probing, which fills
            // unDeletedRows itself.
            return GetElementInScheduleByDel(elems, ref unDeletedRows);
        }

        // Only this direct path needs a separate count of the fixed leading rows.
        GetUndeletedRows(ref unDeletedRows);
        return (Ids, names);
    }

    /// <summary>
    /// Counts which of rows 0 and 1 cannot be removed, then drops one when headers are shown.
    /// Example: both rows fixed with ShowHeaders on gives 2, reduced to 1; a single fixed row stays
    /// 1.
    /// </summary>
    private void GetUndeletedRows(ref int unDeletedRows)
    {
        var sectionData = viewSchedule.GetTableData().GetSectionData(SectionType.Body);

        var numRow = sectionData.NumberOfRows;

        for (var i = 0; i < numRow; i++)
        {
            // Just count rows that CanRemoveRow is FALSE from the first two rows.
            // This approach has been applied as another way for detecting hidden/blank rows since `numRow - 1(index) - unDeletedRows` doesn't work properly as it should be. Exactly the same as what happens with hidden fields which are solved by removing visibility.
            // We count the first two rows of the schedule. The first one is scheduled title and the second one is field headers. It doesn't matter if they are turned on or off.
            if (!sectionData.CanRemoveRow(i))
            {
                // Fixed rows at index 2 or later are not counted.
                if (i == 0 || i == 1) unDeletedRows++;
            }
        }

        if (viewSchedule.Definition.ShowHeaders && unDeletedRows > 1) unDeletedRows--;
    }

    /// <summary>
    /// For each body row, opens a transaction, tries to remove the row, re-collects the schedule's
    /// elements and records the ids that vanished, then rolls back. Rows 0 and 1 that cannot be
    /// removed only raise unDeletedRows; any other row always adds one entry, a "(CAN'T DETECT!)"
    /// placeholder if nothing can be matched, so entries stay aligned with rows.
    /// </summary>
    private (List<string>, List<string>) GetElementInScheduleByDel(List<Element> elems, ref int unDeletedRows)
    {
        ProcessBarWindow progressBar = new();

        var Ids = new List<string>();
        var rowNames = new List<string>();

        // For fast access inside the loop
        var elementIds = elems.Select(el => el.Id.Value.ToString()).ToList();
        var elementNames = elems.ToDictionary(el => el.Id.Value.ToString(), el => el.Name);

        try
        {
            var sectionData = viewSchedule.GetTableData().GetSectionData(SectionType.Body);

            var numRow = sectionData.NumberOfRows;

            progressBar.Show();
            // Math.Max keeps the maximum at least 1 for an empty body.
            progressBar.ProgressBar.Maximum = Math.Max(1, numRow);

            for (var i = 0; i < numRow; i++)
            {
                // The UI is pumped and cancellation checked only every third row and on the last
                // one; for 10 rows that is i = 0, 3, 6, 9.
                if (i % 3 == 0 || i == numRow - 1)
                {
                    DispatcherHelper.DoEvents();

                    if (progressBar.IsCancellationRequested) break;

                    // Maximum is a double, so the division is not truncated: row 3 of 10 shows
                    // 30%.
                    var percentComplete = Math.Round(i / progressBar.ProgressBar.Maximum * 100.0);
                    progressBar.TbPercent.Text = percentComplete + "%";
                    progressBar.ProgressBar.Value = i;
                }

                // A fresh transaction per row, rolled back at the end, restores the removed row so
                // index i refers to the original table on every pass.
                using (var t = new Transaction(doc, "TempRemoveRow"))
                {
                    t.Start();
                    var failHandler = t.GetFailureHandlingOptions();
                    failHandler.SetFailuresPreprocessor(new DeleteWarningSuper());
                    t.SetFailureHandlingOptions(failHandler);

                    var removed = false;

                    // Avoid to delete important rows mistakenly
                    // This approach is the same as in GetUndeletedRows method
                    using (var subTransaction = new SubTransaction(doc))
                    {
                        try
                        {
                            // The sub-transaction lets a failed RemoveRow be undone while the
                            // outer transaction stays open for the RollBack below.
                            subTransaction.Start();
                            sectionData.RemoveRow(i);
                            subTransaction.Commit();
                            removed = true;
                        }
                        catch
                        {
                            subTransaction.RollBack();
                            removed = false;
                        }
                    }

                    if (!removed)
                    {
                        if (i == 0 || i == 1) unDeletedRows++;
                        else
                        {
                            Ids.Add(string.Empty);
                            rowNames.Add("(CAN'T DETECT!)");
                        }

                        t.RollBack();
                        continue;
                    }

                    // Ids still visible after the removal; anything in the original list but
                    // missing here was carried by row i.
                    var remainIds = new HashSet<string>(new FilteredElementCollector(doc, viewSchedule.Id)
                                                        .WhereElementIsNotElementType()
                                                        .Where(element => element is not RevitLinkInstance)
                                                        .Select(el => el.Id.Value.ToString()));

                    // Example: original ids 101, 102, 103 with 101 and 103 remaining gives "102";
                    // a grouped row can yield several ids.
                    var extraIdsList = elementIds.Where(id => !remainIds.Contains(id)).ToList();

                    // The row was removed but no element left the view, so the row gets the
                    // placeholder.
                    if (!extraIdsList.Any())
                    {
                        Ids.Add(string.Empty);
                        rowNames.Add("(CAN'T DETECT!)");

                        t.RollBack();
                        continue;
                    }

                    var extraIds = string.Join("|", extraIdsList);
                    Ids.Add(extraIds);

                    var names = new List<string>();
                    foreach (var id in extraIdsList)
                    {
                        if (elementNames.TryGetValue(id, out var name)) names.Add("(" + id + ")-" + name);
                        else names.Add("(" + id + ")-UNKNOWN");
                    }
                    rowNames.Add(string.Join("|", names));

                    t.RollBack();

                    // To avoid too much TransactionName buffer. It seems to be long enough with 15 millisecond waiting.
                    System.Threading.Thread.Sleep(15);
                }
            }

            // On cancel both lists are emptied, so the caller gets nothing rather than a prefix of
            // rows.
            if (progressBar.IsCancellationRequested)
            {
                Ids.Clear();
                rowNames.Clear();
            }
            else
            {
                // To consider that the titles are shown or not
                if (viewSchedule.Definition.ShowHeaders && unDeletedRows > 1) unDeletedRows--;
            }
        }
        catch (Exception ex)
        {
            // The full exception text is shown to the user before the lists are emptied.
            MyMsgBox.Show(ex.ToString(), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            // A partial mapping would misalign rows, so the caller gets empty lists, as on cancel.
            Ids.Clear();
            rowNames.Clear();
        }
        finally
        {
            // Errors from closing the window are swallowed so the return still runs.
            try { progressBar.Close(); }
            catch { }
        }

        return (Ids, rowNames);
    }

    /// <summary>
    /// Finds the ElementId parameter field in the definition, or adds it from the schedulable
    /// fields, makes it visible, and reads its text for each removable row. Returns false for no
    /// elements, a key schedule, no such field, no visible column, no rows read, any row whose text
    /// is not a known id, or any exception, letting the caller fall back.
    /// </summary>
    private bool TryGetScheduleElementIdsFromTemporaryField(List<Element> elems, ref int unDeletedRows, out List<string> idList, out List<string> nameList)
    {

        idList = new List<string>();
        nameList = new List<string>();

        if (elems.Count == 0 || viewSchedule.Definition.IsKeySchedule)
            return false;

        var definition = viewSchedule.Definition;
        var elementIdParameterId = CreateElementId(BuiltInParameter.ID_PARAM);
        ScheduleField tempField = null;
        SchedulableField tempSchedulableField = null;
        Dictionary<string, string> elementNameById = null;
        var visibleRows = 0;

        // Reuses an existing ElementId field if the schedule already has one.
        for (var i = 0; i < definition.GetFieldCount(); i++)
        {
            var field = definition.GetField(i);
            if (SameElementId(field.ParameterId, elementIdParameterId))
            {
                tempField = field;
                break;
            }
        }

        if (tempField == null)
        {
            // Otherwise looks for one that can be added; without it this route cannot run.
            tempSchedulableField = definition.GetSchedulableFields()
                .FirstOrDefault(field => SameElementId(field.ParameterId, elementIdParameterId));

            if (tempSchedulableField == null)
                return false;
        }

        // Grouping by id keeps the first name, so duplicate ids cannot make ToDictionary throw.
        elementNameById = elems
            .GroupBy(el => el.Id.Value.ToString())
            .ToDictionary(g => g.Key, g => g.First().Name);

        try
        {
            using (var t = new Transaction(doc, "Read schedule ElementId"))
            {
                t.Start();
                var failHandler = t.GetFailureHandlingOptions();
                failHandler.SetFailuresPreprocessor(new DeleteWarningSuper());
                t.SetFailureHandlingOptions(failHandler);

                // Unhiding or adding the field gives it a column, and Regenerate refreshes the
                // table data before cells are read.
                var idField = tempField ?? definition.AddField(tempSchedulableField);
                idField.IsHidden = false;
                doc.Regenerate();

                // Cell column indexes count only non-hidden fields, so the field index cannot be
                // used directly.
                var visibleColumnIndex = GetVisibleColumnIndex(definition, idField);
                if (visibleColumnIndex < 0)
                {
                    t.RollBack();
                    return false;
                }

                var sectionData = viewSchedule.GetTableData().GetSectionData(SectionType.Body);
                var numRow = sectionData.NumberOfRows;
                var foundIds = new List<string>();
                var foundNames = new List<string>();

                for (var i = 0; i < numRow; i++)
                {
                    // Rows that cannot be removed are skipped; only rows 0 and 1 among them are
                    // counted.
                    if (!sectionData.CanRemoveRow(i))
                    {
                        if (i == 0 || i == 1)
                            visibleRows++;

                        continue;
                    }

                    var cellText = viewSchedule.GetCellText(SectionType.Body, i, visibleColumnIndex);
                    var id = NormalizeElementId(cellText);

                    // One unreadable row abandons the whole route, since the lists would no longer
                    // line up with the rows.
                    if (string.IsNullOrEmpty(id) || !elementNameById.TryGetValue(id, out var name))
                    {
                        t.RollBack();
                        return false;
                    }

                    foundIds.Add(id);
                    foundNames.Add($"({id})-({name})");
                }

                // Rolling back removes the added field or restores its hidden state before the
                // result is returned.
                t.RollBack();

                if (foundIds.Count == 0)
                    return false;

                // Same header adjustment as GetUndeletedRows.
                if (definition.ShowHeaders && visibleRows > 1)
                    visibleRows--;

                unDeletedRows = visibleRows;
                idList = foundIds;
                nameList = foundNames;
                return true;
            }
        }
        catch
        {
            idList.Clear();
            nameList.Clear();
            return false;
        }
    }

    /// <summary>
    /// Position among visible fields only. Example: A visible, B hidden, C visible and targeted
    /// returns 1; a hidden or absent target returns -1.
    /// </summary>
    private static int GetVisibleColumnIndex(ScheduleDefinition definition, ScheduleField targetField)
    {
        var visibleColumnIndex = 0;
        for (var i = 0; i < definition.GetFieldCount(); i++)
        {
            var field = definition.GetField(i);
            if (field.IsHidden)
                continue;

            if (field.FieldId.Equals(targetField.FieldId))
                return visibleColumnIndex;

            visibleColumnIndex++;
        }

        return -1;
    }

    /// <summary>
    /// Returns the first digit run, so "ID 12345" gives "12345"; blank or digit-free text gives an
    /// empty string.
    /// </summary>
    private static string NormalizeElementId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var match = ElementIdRegex.Match(value);
        return match.Success ? match.Value : string.Empty;
    }

    /// <summary>
    /// Compares by the numeric id value.
    /// </summary>
    private static bool SameElementId(ElementId left, ElementId right)
    {
        return left.Value == right.Value;
    }

    /// <summary>
    /// The built-in parameter's enum value is cast to long to form the parameter's ElementId.
    /// </summary>
    private static ElementId CreateElementId(BuiltInParameter builtInParameter)
    {
        return new ElementId((long)builtInParameter);
    }

    /// <summary>
    /// Element Ids in the Material takeoff: each row of the schedule only has information of one particular material.
    /// This approach doesn't have any conflict with groupping.
    /// </summary>
    /// <param name="elems"></param>
    /// <param name="unDeletedRows"></param>
    /// <returns></returns>
    public (List<string>, List<string>) GetElementIdMaterialTakeOff(out List<Element> elems, out int unDeletedRows)
    {
        unDeletedRows = 0;

        // Material elements are excluded here; the materials come from the elements' own
        // GetMaterialIds(false) lists, made distinct by id value.
        elems = new FilteredElementCollector(doc, viewSchedule.Id).WhereElementIsNotElementType().Where(element => element is not Material).Where(element => element is not RevitLinkInstance).ToList();

        var materialIds = elems.Select(ele => ele.GetMaterialIds(false)).SelectMany(ids => ids).DistinctBy(id => id.Value).ToList();


        // elems is replaced by the material elements sorted by name, so the caller's out list
        // holds materials, not the hosts.
        elems = materialIds.Select(doc.GetElement).OrderBy(ele => ele.Name).ToList();

        // Just count rows that CanRemoveRow is FALSE from the first two rows.
        // This approach has been applied as another way for detecting hidden/blank rows.
        // We count the first two rows of the schedule. The first one is scheduled title and the second one is field headers. It doesn't matter if they are turned on or off.
        var sectionData = viewSchedule.GetTableData().GetSectionData(SectionType.Body);

        var numRow = sectionData.NumberOfRows;

        // Same fixed-row counting as GetUndeletedRows.
        for (var i = 0; i < numRow; i++)
        {
            if (!sectionData.CanRemoveRow(i))
            {
                if (i == 0 || i == 1) unDeletedRows++;
            }
        }

        // To consider that the titles are shown or not
        if (viewSchedule.Definition.ShowHeaders && unDeletedRows > 1) unDeletedRows--;

        // Ids are the ElementId's string form; names are the bare material names.
        return (elems.Select(ele => $"{ele.Id}").ToList(), elems.Select(ele => ele.Name).ToList());
    }

    /// <summary>
    /// Keeps the progress window responsive during the synchronous row loop by letting pending
    /// dispatcher work run.
    /// </summary>
    private static class DispatcherHelper
    {
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public static void DoEvents()
        {
            // A Background-priority callback is queued to end the frame; PushFrame then runs a
            // nested loop that processes higher-priority pending work until that callback runs.
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Setting Continue to false makes the nested PushFrame loop return.
        /// </summary>
        private static object ExitFrame(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;

            return null;
        }
    }
}
