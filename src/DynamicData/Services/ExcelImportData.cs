using System.Collections.Generic;
using ClosedXML.Excel;
using Autodesk.Revit.DB;

namespace LanvoRo.DynamicData.Services
{
    /// <summary>
    /// Result of parsing an Excel file – contains all the data needed for import.
    /// </summary>
    public class ExcelImportData : System.IDisposable
    {
        /// <summary>
        /// Whether the parse succeeded.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Error message if parsing failed.
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// The worksheet containing element mappings (used on re-import).
        /// </summary>
        public IXLWorksheet ElementMappingSheet { get; set; }

        /// <summary>
        /// The loaded ClosedXML workbook, to be disposed after importing.
        /// </summary>
        public IXLWorkbook Workbook { get; set; }

        /// <summary>
        /// Disposing the workbook also invalidates ElementMappingSheet, so that sheet must not be
        /// used after Dispose.
        /// </summary>
        public void Dispose()
        {
            Workbook?.Dispose();
        }

        /// <summary>
        /// The parameter descriptors parsed from the header rows (Rows 1–7).
        /// These describe each parameter column's identity and type.
        /// </summary>
        public List<ParameterDescriptor> ParameterDescriptors { get; set; } = new List<ParameterDescriptor>();

        /// <summary>
        /// One entry per data row in the Excel file.
        /// Each row maps 1:1 to a row in the Id worksheet.
        /// CellValues contains the user's edited parameter values from the (possibly merged) cell.
        /// ElementIds contains the real Revit ElementIds read from the Id worksheet.
        /// </summary>
        public List<ImportRow> Rows { get; set; } = new List<ImportRow>();

        /// <summary>
        /// All distinct element IDs collected from the data rows.
        /// </summary>
        public List<ElementId> AllElementIds { get; set; } = new List<ElementId>();
    }

    /// <summary>
    /// Represents a single row of data parsed from the Excel file.
    /// </summary>
    public class ImportRow
    {
        /// <summary>
        /// The user's edited values for each parameter column.
        /// Index 0 = first parameter column (Excel column 2), etc.
        /// </summary>
        public string[] CellValues { get; set; }

        /// <summary>
        /// The Revit Element IDs encoded in this row.
        /// Read from the Id worksheet row's cells.
        /// </summary>
        public List<ElementId> ElementIds { get; set; } = new List<ElementId>();
    }

    /// <summary>
    /// Describes a single parameter column parsed from the Excel header rows.
    /// </summary>
    public class ParameterDescriptor
    {
        /// <summary>
        /// Values are the raw header cell texts of rows 1 to 7, kept as strings without validation.
        /// </summary>
        public string Name { get; set; }
        public string ParameterId { get; set; }
        /// <summary>
        /// Row 3; TrueDisplay is derived from it by taking the text before the first '/'.
        /// </summary>
        public string DataType { get; set; }
        public string TypeId { get; set; }
        public string StorageTypeFromSheet { get; set; }
        /// <summary>
        /// Row 6 text, stored as it appears in the sheet and not converted to a boolean.
        /// </summary>
        public string CanModify { get; set; }
        /// <summary>
        /// Row 7 text; UnitTypeId is built from it and is null when this is blank or "Default".
        /// </summary>
        public string UnitId { get; set; }
        public string TrueDisplay { get; set; }

        /// <summary>
        /// The ForgeTypeId for unit display, or null for Default.
        /// </summary>
        public ForgeTypeId UnitTypeId { get; set; }
    }
}
