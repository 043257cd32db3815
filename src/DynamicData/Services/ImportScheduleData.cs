using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using LanvoRo.DynamicData.Dialogs;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.ParameterFormula.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.IO;

namespace LanvoRo.DynamicData.Services
{
/// <summary>
/// Imports Excel data back into Revit parameters.
/// Supports both manual import (user clicks Import button) and
/// automatic background sync (polls file timestamp every second).
/// </summary>
public class ImportScheduleData
{
    // =========================================================
    // AUTO-SYNC MODE
    // =========================================================

    // Progress update intervals
    private const int RowProgressUpdateInterval = 25;
    private const int ElementProgressUpdateInterval = 10;

    /// <summary>
    /// Shared across all instances, so starting auto-sync from any instance stops the monitor
    /// started by another.
    /// </summary>
    private static CancellationTokenSource _activeCts;
    private string _pathX;

    // Keep a reference to the Revit application so we can perform periodic checks
    private UIApplication uiApp;

    /// <summary>Default constructor for "manual" mode.</summary>
    public ImportScheduleData()
    {
    }

    /// <summary>Legacy constructor kept for backward compatibility.</summary>
    [Obsolete("Use default constructor and call StartAutoSync(uiapp) explicitly.")]
    public ImportScheduleData(UIApplication uiapp, bool run)
    {
        // Only starts monitoring when run is true; otherwise the object behaves as the manual-mode
        // constructor.
        if (run)
            StartAutoSync(uiapp);
    }

    /// <summary>
    /// Starts the background auto-sync monitor that polls the Excel file
    /// timestamp every second and imports changes automatically.
    /// </summary>
    public void StartAutoSync(UIApplication uiapp)
    {
        if (uiapp == null) return;

        // 1. Stop any existing monitoring thread before starting a new one
        _activeCts?.Cancel();
        // The old source is disposed after cancel; the old task still holds its own token, which
        // was already cancelled.
        _activeCts?.Dispose();

        // 2. Create a fresh "stop" signal
        var cts = new CancellationTokenSource();
        _activeCts = cts;

        uiApp = uiapp;
        var doc = uiapp.ActiveUIDocument?.Document;
        // The new source is stored before these early returns, so a failed start still leaves any
        // previous monitor stopped.
        if (doc == null || !doc.IsValidObject) return;

        _pathX = ExportScheduleDataCmd.OutputPath;
        if (string.IsNullOrWhiteSpace(_pathX)) return;

        IntPtr mainWindowHandle = uiapp.MainWindowHandle;

        // 3. Open NoteBox (the status window) owned by the Revit main window
        NoteBox noteBox = new NoteBox();
        // Setting the owner to Revit's main window keeps the status window above Revit and
        // minimised with it.
        WindowInteropHelper owner = new WindowInteropHelper(noteBox);
        owner.Owner = mainWindowHandle;
        noteBox.Show();

        // 4. Create the sync engine (which handles the actual Revit DB writes)
        var handler = new ExcelAutoSyncHandler(doc, _pathX, noteBox);
        // Revit writes must happen in a valid API context, so the background task only raises this
        // event and the handler does the writes.
        ExternalEvent externalEvent = ExternalEvent.Create(handler);

        // 5. Register a cleanup hook — if Revit closes the document,
        //    automatically stop the monitoring thread and prevent zombie threads
        EventHandler<DocumentClosedEventArgs> docClosedHandler = null;
        // Any document closing cancels this monitor, not only the one being synced.
        docClosedHandler = (s, e) =>
        {
            if (!cts.IsCancellationRequested)
                cts.Cancel();
        };
        var app = uiapp.Application;
        app.DocumentClosed += docClosedHandler;

        // 6. Fire and forget: start the background monitoring logic
        _ = Task.Run(async () =>
        {
            var token = cts.Token;
            try
            {
                var fileInfo = new FileInfo(_pathX);
                int maxRetries = 10;
                int retryCount = 0;
                
                // Wait (up to maxRetries seconds) until Excel has opened and locked the file
                while (retryCount < maxRetries && !token.IsCancellationRequested && !IsFileInUseCmd.IsFileInUse(_pathX))
                {
                    await Task.Delay(1000, token);
                    retryCount++;
                }

                // Main loop: poll every second while file stays locked (Excel open)
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(1000, token);

                    // A released lock means the workbook was closed, which ends monitoring.
                    if (!IsFileInUseCmd.IsFileInUse(_pathX))
                        break;

                    // Refresh AFTER the file is confirmed in use so LastWriteTime
                    // matches what Excel wrote
                    fileInfo.Refresh();

                    // Raising only when the write time differs from the last sync, and not while
                    // an import runs, stops repeated imports of the same save.
                    if (fileInfo.Exists && fileInfo.LastWriteTime != handler.LastSyncWriteTime && !handler.IsProcessing)
                    {
                        externalEvent.Raise();
                    }
                }
                // Loop exit = file lock has been released (Excel was closed) or monitoring was cancelled
            }
            catch (OperationCanceledException)
            {
                // Normal behaviour when cts.Cancel() is called (DocumentClosed fired)
            }
            catch (Exception)
            {
                // Suppress any task threading exceptions
            }
            finally
            {
                // IMPORTANT: Deregister the DocumentClosed handler so the Revit AddInEvent
                // list doesn't grow infinitely with stale handlers over time.
                try { app.DocumentClosed -= docClosedHandler; } catch { }
                
                // Gracefully close the NoteBox using the WPF Dispatcher
                try
                {
                    // The window belongs to the UI thread, so it must be closed through its
                    // dispatcher from this background task.
                    noteBox.Dispatcher.Invoke(() =>
                    {
                        if (noteBox.IsLoaded) noteBox.Close();
                    });
                }
                catch { } 
            }
        }, cts.Token);
    }

    // =========================================================
    // MANUAL MODE (called from ImportCmd)
    // =========================================================

    /// <summary>
    /// Manual import: parses a user-specified Excel file and writes values to Revit parameters.
    /// </summary>
    /// <param name="doc">The active Revit document.</param>
    /// <param name="pathX">Path to the source .xlsx file.</param>
    /// <param name="tempFilePath">Output: path to temp copy if Excel had the file locked (caller should delete it).</param>
    /// <param name="skipElementIds">Optional set of element IDs to skip (used in conflict-resolution mode).</param>
    public bool ImportExcel(Document doc, string pathX, ref string tempFilePath, HashSet<ElementId> skipElementIds = null)
    {
        tempFilePath = null;
        // When Excel holds the file, the parser may work from a temp copy and return its path for
        // the caller to delete.
        using (ExcelImportData importData = ExcelDataParser.Parse(pathX, out tempFilePath))
        {
            if (!importData.IsValid)
            {
                MyMsgBox.Show(importData.ErrorMessage);
                return false;
            }

            return ImportFromData(doc, importData, skipElementIds);
        }
    }

    /// <summary>
    /// Shared import logic: writes already-parsed Excel data back to Revit parameters.
    /// Used by both the manual Import path and the auto-sync path.
    /// Handles all storage types: String, Integer, Double, ElementId.
    /// Displays a sub-progress bar window with row and element progress.
    /// </summary>
    public bool ImportFromData(Document doc, ExcelImportData data, HashSet<ElementId> skipElementIds = null)
    {
        SubProcessBarWindow subProgressBar = new SubProcessBarWindow();

        try
        {
            subProgressBar.Show();

            // Unpack from the validated import dataset
            List<ParameterDescriptor> parameterDescriptors = data.ParameterDescriptors;
            List<ImportRow> importRows = data.Rows;
            IXLWorksheet mappingSheet = data.ElementMappingSheet;

            // Main progress: row count
            int totalRows = importRows.Count;
            // A zero maximum would make the percent calculation meaningless, so at least 1 is
            // used.
            subProgressBar.MainProgressBar.Maximum = totalRows > 0 ? totalRows : 1;
            int currentRow = 0;

            foreach (var row in importRows)
            {
                currentRow++;

                // Only update UI every N iterations
                if (ShouldUpdateProgress(currentRow, totalRows, RowProgressUpdateInterval))
                {
                    // The loop variable is copied so the dispatched lambda shows the row at the
                    // time of scheduling.
                    int currentRowCapture = currentRow;
                    subProgressBar.Dispatcher.Invoke(() =>
                    {
                        double progressPercent = subProgressBar.MainProgressBar.Maximum > 0
                            ? Math.Round((currentRowCapture / subProgressBar.MainProgressBar.Maximum) * 100)
                            : 100;
                        subProgressBar.MainProgressText.Text = $"{progressPercent}% | Row {currentRowCapture}";
                        subProgressBar.MainProgressBar.Value = currentRowCapture;
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }

                List<ElementId> elementIds = row.ElementIds;

                // Empty row = SKIP ROW
                if (elementIds.Count == 0) continue;

                string[] cellValues = row.CellValues;

                // Nested progress: element count
                subProgressBar.SubProgressBar.Maximum = elementIds.Count > 0 ? elementIds.Count : 1;
                int elementCounter = 0;

                foreach (var id in elementIds)
                {
                    // Skipped elements are not counted, so the element bar may stop short of its
                    // maximum.
                    if (skipElementIds != null && skipElementIds.Contains(id))
                        continue;

                    elementCounter++;

                    Element element = null;
                    // A failing lookup skips only this element, not the whole row.
                    try { element = doc.GetElement(id); } catch { continue; }
                    if (element == null) continue;

                    // Only update UI every N iterations
                    if (ShouldUpdateProgress(elementCounter, elementIds.Count, ElementProgressUpdateInterval))
                    {
                        string elementName = element.Name ?? "Unknown";
                        subProgressBar.Dispatcher.Invoke(() =>
                        {
                            double progressPercent = subProgressBar.SubProgressBar.Maximum > 0
                                ? Math.Round((elementCounter / subProgressBar.SubProgressBar.Maximum) * 100)
                                : 100;
                            subProgressBar.SubProgressText.Text = $"{progressPercent}% | {elementName}";
                            subProgressBar.SubProgressBar.Value = elementCounter;
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }

                    // Resolve the type to find its name (e.g., "Double X2")
                    ElementType elementType = null;
                    try { elementType = doc.GetElement(element.GetTypeId()) as ElementType; } catch { elementType = null; }

                    // Preload element and type parameter maps for fast lookups
                    ParameterSet instanceParameters = element.Parameters;
                    Dictionary<string, Parameter> instanceParametersById = BuildParameterMap(instanceParameters);

                    ParameterSet typeParameters = null;
                    if (elementType != null)
                        typeParameters = elementType.Parameters;
                    Dictionary<string, Parameter> typeParametersById = BuildParameterMap(typeParameters);

                    for (int i = 0; i < parameterDescriptors.Count; i++)
                    {
                        var pd = parameterDescriptors[i];

                        // Skip unmodifiable parameters
                        if (string.Equals(pd.CanModify, "Unmodifiable", StringComparison.OrdinalIgnoreCase))
                            continue;

                        Parameter parameter = GetParameterById(instanceParametersById, typeParametersById, pd.ParameterId);
                        if (parameter == null || parameter.IsReadOnly) continue;

                        // Elements inside a group can only take parameters that vary across
                        // groups, or type parameters; others are skipped rather than letting the
                        // write throw.
                        if (element.GroupId != ElementId.InvalidElementId && !IsParameterAllowedInGroup(parameter))
                            continue;

                        // Cell values line up with the descriptor list by index, so both must have
                        // the same order and length.
                        string cellValue = cellValues[i];

                        // Skip if value is unchanged — avoid needless DB writes
                        if (IsParameterValueUnchanged(parameter, cellValue, pd, doc, element))
                            continue;

                        try
                        {
                            // --- 1. Type Pointer Handle / ElementId parameters (e.g. Door Type) ---
                            if (parameter.StorageType == StorageType.ElementId)
                            {
                                if (string.IsNullOrWhiteSpace(cellValue)) continue;

                                // Special type-pointer handling for "Type" parameter
                                InternalDefinition def = parameter.Definition as InternalDefinition;
                                // This built-in parameter is
                                // the parameter that points an element at its type, so it is
                                // matched by type name among the element's valid types instead of
                                // through the mapping sheet.
                                if (def != null && (long)def.BuiltInParameter == -1002050) // ELEM_TYPE_PARAM (SYMBOL_ID_PARAM)
                                {
                                    var validTypes = element.GetValidTypes().ToList();
                                    string targetName = CleanName(cellValue);

                                    if (!string.IsNullOrWhiteSpace(targetName))
                                    {
                                        foreach (var typeId in validTypes)
                                        {
                                            var type = doc.GetElement(typeId) as ElementType;
                                            if (type != null && string.Equals(type.Name, targetName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                parameter.Set(typeId);
                                                // After the type changes, later descriptors in this
                                                // row must read the new type's parameters, so the
                                                // type map is rebuilt here; without it, type-level
                                                // values would be written to the old type.
                                                typeParameters = type.Parameters;
                                                typeParametersById = BuildParameterMap(typeParameters);
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Generic ElementId parameter: Use companion mapping Excel sheet
                                    ElementId targetId = ElementMappingHelper.ResolveElementId(
                                        cellValue, pd.Name, mappingSheet, doc);

                                    try { parameter.Set(targetId); }
                                    catch
                                    {
                                        // Skip silently if target element doesn't exist in project
                                    }
                                }
                            }

                            // --- 2. String parameters (Mark, Comments, Type Mark, Manufacturer, etc.) ---
                            if (parameter.StorageType == StorageType.String)
                            {
                                if (string.IsNullOrWhiteSpace(cellValue))
                                    parameter.Set(string.Empty);
                                else
                                    parameter.Set(cellValue);
                            }
                            // --- Other parameters ---
                            else
                            {
                                // The && binds tighter than ||, so this is true when the TypeId
                                // contains "bool" or when DataType names Yes/No or Boolean.
                                if (pd.TypeId != null && pd.TypeId.IndexOf("bool", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    pd.DataType != null && (pd.DataType.Equals("Yes/No", StringComparison.OrdinalIgnoreCase) || pd.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase)))
                                {
                                    // --- Yes/No parameters ---
                                    if (parameter.StorageType == StorageType.Integer)
                                    {
                                        int valueToSet = (ExportScheduleDataCmd.IsYesValue(cellValue) ||
                                                          string.Equals(cellValue, pd.TrueDisplay, StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
                                        parameter.Set(valueToSet);
                                        // Yes/No values stored as integers are fully handled here;
                                        // continuing skips the numeric switch, which would
                                        // otherwise parse text such as "Yes" as no number and
                                        // leave the value unset.
                                        continue;
                                    }
                                }

                                switch (parameter.StorageType)
                                {
                                    case StorageType.Integer:
                                    case StorageType.Double:
                                        if (string.IsNullOrWhiteSpace(cellValue))
                                        {
                                            // An empty cell clears a numeric parameter to zero
                                            // rather than leaving the old value.
                                            if (parameter.StorageType == StorageType.Double) parameter.Set(0.0);
                                            else parameter.Set(0);
                                            continue;
                                        }

                                        // Only the first number in the text is used, so "12.5 mm"
                                        // parses as 12.5 and a cell with no digits is skipped.
                                        if (!TryParseNumber(cellValue, out double val))
                                            continue;

                                        if (parameter.StorageType == StorageType.Double)
                                        {
                                            try
                                            {
                                                // "Default" means the sheet holds values in the
                                                // parameter's own display unit; otherwise the
                                                // descriptor names the unit. If conversion throws,
                                                // the raw number is written unconverted.
                                                if (pd.UnitId == "Default")
                                                {
                                                    ForgeTypeId unitTypeId = parameter.GetUnitTypeId();
                                                    val = UnitUtils.ConvertToInternalUnits(val, unitTypeId);
                                                }
                                                else
                                                {
                                                    val = UnitUtils.ConvertToInternalUnits(val, pd.UnitTypeId);
                                                }
                                            }
                                            catch { }

                                            parameter.Set(val);
                                        }
                                        else
                                        {
                                            // Integers are rounded half to even by Math.Round, so
                                            // 2.5 becomes 2 and 3.5 becomes 4.
                                            int rounded = (int)Math.Round(val);
                                            parameter.Set(rounded);
                                        }
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one parameter reports the element and moves on to the
                            // next parameter.
                            MyMsgBox.Show($"SKIP element: {element.Name}\n----------\nERROR:\n{ex}");
                        }
                    }
                }
            }

            // The window is closed here and again in finally; the second close is swallowed if it
            // fails.
            try { subProgressBar.Close(); } catch { }
            return true;
        }
        catch (Exception ex)
        {
            MyMsgBox.Show($"Import failed: {ex}");
            return false;
        }
        finally
        {
            try { subProgressBar.Close(); } catch { }
        }
    }

    /// <summary>
    /// Checks if the cell value matches the current Revit parameter state for any storage type.
    /// </summary>
    private static bool IsParameterValueUnchanged(Parameter parameter, string cellValue, ParameterDescriptor pd, Document doc, Element element)
    {
        if (parameter == null || parameter.IsReadOnly) return true;

        bool isWhiteSpace = string.IsNullOrWhiteSpace(cellValue);
        // A parameter with no value counts as unchanged only when the cell is blank, so any text
        // triggers a write.
        if (!parameter.HasValue)
            return isWhiteSpace;

        try
        {
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    {
                        string currentStr = (parameter.AsString() ?? string.Empty).Trim();
                        string newStr = (cellValue ?? string.Empty).Trim();
                        return string.Equals(currentStr, newStr, StringComparison.Ordinal);
                    }
                case StorageType.ElementId:
                    {
                        // A blank cell is never "unchanged" for an ElementId parameter, yet the
                        // writer skips blank ElementId cells, so blank cells here cause no write
                        // either way.
                        if (isWhiteSpace) return false;

                        InternalDefinition def = parameter.Definition as InternalDefinition;
                        if (def != null && (long)def.BuiltInParameter == -1002050)
                        {
                            // Compare as Type
                            var currentType = doc.GetElement(element.GetTypeId()) as ElementType;
                            string currentTypeName = (currentType != null ? currentType.Name : null) ?? string.Empty;
                            string newTypeName = CleanName(cellValue).Trim();
                            // Type names compare case-insensitively after the same cleaning used
                            // when writing, so "Door_A" in the sheet matches a type cleaned to
                            // that name.
                            return string.Equals(currentTypeName.Trim(), newTypeName, StringComparison.OrdinalIgnoreCase);
                        }

                        ElementId currentId = parameter.AsElementId();
                        if (currentId == ElementId.InvalidElementId)
                            return isWhiteSpace;

                        Element targetElement = doc.GetElement(currentId);
                        if (targetElement != null)
                        {
                            string targetName = (targetElement.Name ?? string.Empty).Trim();
                            // The cell may hold either the target element's name or the
                            // parameter's display string; either match counts as unchanged.
                            if (string.Equals(targetName, cellValue.Trim(), StringComparison.OrdinalIgnoreCase))
                                return true;
                        }

                        string valueStr = parameter.AsValueString();
                        if (!string.IsNullOrEmpty(valueStr) &&
                            string.Equals(valueStr.Trim(), cellValue.Trim(), StringComparison.OrdinalIgnoreCase))
                            return true;

                        return false;
                    }
                case StorageType.Integer:
                    {
                        bool isBoolType = (pd.TypeId != null && pd.TypeId.IndexOf("bool", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                          (pd.DataType != null && (pd.DataType.Equals("Yes/No", StringComparison.OrdinalIgnoreCase) || pd.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase)));

                        if (isBoolType)
                        {
                            int currentInt = parameter.AsInteger();
                            bool currentBool = currentInt != 0;
                            // Yes/No compares as booleans, so any nonzero stored integer equals a
                            // "yes" cell.
                            bool newBool = ExportScheduleDataCmd.IsYesValue(cellValue) || 
                                           string.Equals(cellValue, pd.TrueDisplay, StringComparison.OrdinalIgnoreCase);
                            return currentBool == newBool;
                        }
                        else
                        {
                            string valueStr = parameter.AsValueString();
                            if (!string.IsNullOrEmpty(valueStr) &&
                                string.Equals(valueStr.Trim(), cellValue.Trim(), StringComparison.OrdinalIgnoreCase))
                                return true;

                            // Falls back to numeric comparison with the same rounding the writer
                            // uses, so "3.0" matches a stored 3.
                            if (TryParseNumber(cellValue, out double parsedVal))
                            {
                                int currentInt = parameter.AsInteger();
                                int newInt = (int)Math.Round(parsedVal);
                                return currentInt == newInt;
                            }

                            return false;
                        }
                    }
                case StorageType.Double:
                    {
                        if (isWhiteSpace) return false;

                        // 1. Try comparing raw strings first
                        string valueStr = parameter.AsValueString();
                        // The display string already carries the unit formatting, so an exact text
                        // match avoids conversion.
                        if (!string.IsNullOrEmpty(valueStr) &&
                            string.Equals(valueStr.Trim(), cellValue.Trim(), StringComparison.OrdinalIgnoreCase))
                            return true;

                        // 2. Parse and compare in internal units
                        if (TryParseNumber(cellValue, out double parsedVal))
                        {
                            double internalVal = parsedVal;
                            try
                            {
                                if (pd.UnitId == "Default")
                                {
                                    ForgeTypeId unitTypeId = parameter.GetUnitTypeId();
                                    internalVal = UnitUtils.ConvertToInternalUnits(parsedVal, unitTypeId);
                                }
                                else if (pd.UnitTypeId != null)
                                {
                                    internalVal = UnitUtils.ConvertToInternalUnits(parsedVal, pd.UnitTypeId);
                                }
                            }
                            catch { }

                            double currentInternal = parameter.AsDouble();
                            // Internal values within 1e-6 count as equal, absorbing round-trip
                            // error from unit conversion; for feet that is about 0.0003 mm.
                            return Math.Abs(currentInternal - internalVal) < 1e-6;
                        }

                        return false;
                    }
                default:
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }

    private static bool ShouldUpdateProgress(int current, int total, int interval)
    {
        // The first item and the last always refresh the bar, so short lists still show progress
        // and every run ends at its final count.
        if (current <= 1) return true;
        if (total > 0 && current >= total) return true;
        return (current % interval) == 0;
    }

    private static Dictionary<string, Parameter> BuildParameterMap(ParameterSet parameterSet)
    {
        var map = new Dictionary<string, Parameter>();
        if (parameterSet == null) return map;

        foreach (Parameter p in parameterSet)
        {
            string idString = GetParameterIdString(p);
            // Duplicate parameter ids keep the first one met; later ones are dropped rather than
            // throwing.
            if (!map.ContainsKey(idString))
                map.Add(idString, p);
        }

        return map;
    }

    private static Parameter GetParameterById(
        IReadOnlyDictionary<string, Parameter> instanceParametersById,
        IReadOnlyDictionary<string, Parameter> typeParametersById,
        string parameterId)
    {
        if (string.IsNullOrWhiteSpace(parameterId)) return null;

        // Instance parameters win over type parameters with the same id.
        if (instanceParametersById != null &&
            instanceParametersById.TryGetValue(parameterId, out Parameter instanceParam))
        {
            return instanceParam;
        }

        if (typeParametersById != null &&
            typeParametersById.TryGetValue(parameterId, out Parameter typeParam))
        {
            return typeParam;
        }

        return null;
    }

    private static string GetParameterIdString(Parameter parameter)
    {
        return parameter.Id.Value.ToString();
    }

    // =========================================================
    // Removes invalid characters from a type name string
    // =========================================================
    public static string CleanName(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;

        // These quote, angle-bracket and punctuation characters become underscores, so "A<B"
        // becomes "A_B"; surrounding spaces are then trimmed.
        string pattern = @"[‘’“”<>?;~]";
        string result = Regex.Replace(input, pattern, "_");
        result = result.Trim();
        return result;
    }

    /// <summary>
    /// Checks whether a parameter belongs to a group and whether it can be modified
    /// while the element is part of that group.
    /// </summary>
    private static bool IsParameterAllowedInGroup(Parameter parameter)
    {
        if (parameter == null || parameter.IsReadOnly)
            return false;

        if (parameter.Element is ElementType)
            return true;

        return parameter.Definition is InternalDefinition internalDef
               && internalDef.VariesAcrossGroups;
    }

    /// <summary>
    /// Accepts an optional minus, digits, and one optional dot or comma decimal; a comma is turned
    /// into a dot, so "1,5" parses as 1.5. Digit groups such as "1,234,5" stop after the first
    /// comma part.
    /// </summary>
    private static readonly Regex NumberRegex = new(
        @"-?\d+[.,]?\d*",
        RegexOptions.Compiled);

    private static bool TryParseNumber(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var match = NumberRegex.Match(text);
        if (!match.Success) return false;

        string normalized = match.Value.Replace(',', '.');
        return double.TryParse(
            normalized,
            System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }
}
}
