using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace LanvoRo.ParameterFormula.Helpers;

/// <summary>
/// One choice for an ElementId parameter: the element's display name and its id.
/// </summary>
public class ElementIdOption
{
    public string Name { get; set; }
    public ElementId Id { get; set; }
}

/// <summary>
/// Maps ElementId parameter values to readable names and back, through the "_ElementMapping" sheet
/// (row 1: header | "Id", then name | id per row).
/// </summary>
public static class ElementMappingHelper
{
    /// <summary>
    /// The elements an ElementId parameter can point at: the sample element's valid types for its
    /// type parameter, else every element of the class of the current value. False when none is known.
    /// </summary>
    public static bool TryGetElementIdMappingOptions(Parameter pr, Document doc, Element sampleElement, out List<ElementIdOption> options)
    {
        options = new List<ElementIdOption>();
        if (pr == null || doc == null || pr.StorageType != StorageType.ElementId) return false;
        try
        {
            IEnumerable<Element> targets;
            if (pr.Definition is InternalDefinition def &&
                (def.BuiltInParameter == BuiltInParameter.ELEM_TYPE_PARAM || def.BuiltInParameter == BuiltInParameter.SYMBOL_ID_PARAM))
                targets = (sampleElement?.GetValidTypes() ?? new List<ElementId>()).Select(doc.GetElement);
            else
            {
                var current = doc.GetElement(pr.AsElementId());
                if (current == null) return false;
                targets = new FilteredElementCollector(doc).OfClass(current.GetType()).ToElements();
            }

            options = targets.Where(e => e != null)
                .Select(e => new ElementIdOption { Name = e.Name, Id = e.Id })
                .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception)
        {
            options = new List<ElementIdOption>();
        }

        return options.Count > 0;
    }

    public static long GetElementIdValue(ElementId id)
    {
        return id.Value;
    }

    /// <summary>
    /// Finds the column headed columnHeader in the mapping sheet, the row whose name equals the
    /// cell, and returns the id beside it. Null when there is no sheet, no match or no such element.
    /// </summary>
    public static ElementId ResolveElementId(string cellValue, string columnHeader, IXLWorksheet mappingSheet, Document doc)
    {
        if (mappingSheet == null || string.IsNullOrWhiteSpace(cellValue) || string.IsNullOrWhiteSpace(columnHeader)) return null;

        var headerCell = mappingSheet.Row(1).CellsUsed()
            .FirstOrDefault(c => string.Equals(c.GetString().Trim(), columnHeader.Trim(), StringComparison.OrdinalIgnoreCase));
        if (headerCell == null) return null;

        var col = headerCell.Address.ColumnNumber;
        var lastRow = mappingSheet.LastRowUsed()?.RowNumber() ?? 1;
        for (var row = 2; row <= lastRow; row++)
        {
            if (!string.Equals(mappingSheet.Cell(row, col).GetString().Trim(), cellValue.Trim(), StringComparison.Ordinal)) continue;
            if (!long.TryParse(mappingSheet.Cell(row, col + 1).GetString().Trim(), out var idValue)) return null;

            var id = new ElementId(idValue);
            return id == ElementId.InvalidElementId || doc?.GetElement(id) != null ? id : null;
        }

        return null;
    }
}
