/*
 * Reads a spreadsheet exported by this plugin into an ExcelImportData result that the caller owns
 * and must dispose, since it keeps the open workbook. Parse validates the file and a fixed header
 * marker, then turns the first worksheet's header rows 1–7 into one ParameterDescriptor per
 * parameter column. Next it pairs each data row with the same-numbered row of the "Id" worksheet,
 * where ParseElementIdsFromSheet turns its cells into Revit ElementIds. Failures come back as
 * IsValid false with an ErrorMessage, not as exceptions.
 */
using ClosedXML.Excel;
using LanvoRo.DynamicData.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.IO;

namespace LanvoRo.DynamicData.Services
{
    public static class ExcelDataParser
    {
        /// <summary>
        /// Parse an Excel file, correctly handling the merged-cell data structure.
        /// </summary>
        public static ExcelImportData Parse(string excelPath, out string tempFilePath)
        {
            // The out value stays null unless a copy is made, so a non-null tempFilePath tells the
            // caller a temporary copy exists beside the source file.
            tempFilePath = null;
            var result = new ExcelImportData();

            try
            {
                var fileInfo = new System.IO.FileInfo(excelPath);
                if (!fileInfo.Exists)
                {
                    result.IsValid = false;
                    result.ErrorMessage = $"File not found: {excelPath}";
                    return result;
                }

                string pathToParse = fileInfo.FullName;
                // When the file is reported as in use, it is copied over any earlier
                // "LanvoRoTemp.xlsx" in the same folder and the copy is opened instead.
                if (IsFileInUseCmd.IsFileInUse(fileInfo.FullName))
                {
                    tempFilePath = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(fileInfo.FullName),
                        "LanvoRoTemp.xlsx");

                    System.IO.File.Copy(fileInfo.FullName, tempFilePath, true);
                    pathToParse = tempFilePath;
                }

                var workbook = new XLWorkbook(pathToParse);
                // The workbook is stored before any later check can return, so Dispose on the
                // result releases it on every path after this point.
                result.Workbook = workbook;
                var worksheet = workbook.Worksheet(1);

                // Get used ranges
                int parametersCount = 0;
                int rowsCount = 0;

                // RangeUsed returns null for an empty sheet, which is treated as a failed import.
                var usedRange = worksheet.RangeUsed();
                if (usedRange != null)
                {
                    parametersCount = usedRange.ColumnCount();
                    rowsCount = usedRange.RowCount();
                }
                else
                {
                    result.IsValid = false;
                    result.ErrorMessage = "No data found in the Excel file.";
                    return result;
                }

                // Validate header
                var headerValue = worksheet.Cell(1, 1).Value.ToString();
                if (headerValue != "LanvoRo")
                {
                    result.IsValid = false;
                    result.ErrorMessage = "Invalid Excel file format. The file was not exported by this plugin.";
                    return result;
                }

                // Parse parameter descriptors (Rows 1–7)
                var descriptors = new List<ParameterDescriptor>();
                // Column 1 holds the marker and row counters, so parameter columns start at 2:
                // descriptor index i maps to Excel column i + 2.
                for (int col = 2; col <= parametersCount; col++)
                {
                    var dataTypeStr = worksheet.Cell(3, col).Value.ToString();
                    var unitIdStr = worksheet.Cell(7, col).Value.ToString();

                    var descriptor = new ParameterDescriptor
                    {
                        Name = worksheet.Cell(1, col).Value.ToString(),
                        ParameterId = worksheet.Cell(2, col).Value.ToString(),
                        DataType = dataTypeStr,
                        TypeId = worksheet.Cell(4, col).Value.ToString(),
                        StorageTypeFromSheet = worksheet.Cell(5, col).Value.ToString(),
                        CanModify = worksheet.Cell(6, col).Value.ToString(),
                        UnitId = unitIdStr,
                        TrueDisplay = GetTrueDisplay(dataTypeStr),
                        UnitTypeId = CreateUnitTypeId(unitIdStr)
                    };
                    descriptors.Add(descriptor);
                }
                result.ParameterDescriptors = descriptors;

                // ── Validate Id worksheet ──
                if (!workbook.Worksheets.TryGetWorksheet("Id", out IXLWorksheet idWorkSheet))
                {
                    result.IsValid = false;
                    result.ErrorMessage = "IMPORT ERROR: The additional data worksheet named 'Id' was not found in this Excel file.\n\n" +
                                          "Please ensure that the Excel file was exported correctly from the plugin " +
                                          "and that the 'Id' worksheet was not deleted.\n\n" +
                                          "Alternatively, the data may have been exported from an older version of the plugin. " +
                                          "Please re-export the data using the latest version due to syntax changes.";
                    return result;
                }

                // Data rows start at row 9 (since 8 is now a comment row)
                int firstDataRow = 9;
                // Backwards compatibility - if header row (8) is missing
                if (worksheet.Cell(8, 1).Value.ToString() != "✌\uFE0E㋡")
                {
                    // Without the marker in row 8, data is read from row 8, the older layout that
                    // has no comment row.
                    firstDataRow = 8;
                }

                // The HashSet removes IDs that repeat across rows, so an element listed in two
                // rows appears once in AllElementIds.
                var rows = new List<ImportRow>();
                var allElementIds = new HashSet<ElementId>();
                // a cell in a row can contain multiple element IDs
                for (int excelRow = firstDataRow; excelRow <= rowsCount; excelRow++)
                {
                    var counterValue = worksheet.Cell(excelRow, 1).Value.ToString();

                    // Rows with a blank counter in column 1 are skipped, as are rows whose Id
                    // sheet row gives no IDs.
                    if (string.IsNullOrWhiteSpace(counterValue))
                        continue;

                    // The Id sheet is read at the same row number, so this sheet and the "Id"
                    // sheet must keep identical row layouts.
                    var elementIds = ParseElementIdsFromSheet(idWorkSheet, excelRow);

                    if (elementIds.Count == 0)
                        continue;

                    var cellValues = new string[descriptors.Count];
                    for (int col = 0; col < descriptors.Count; col++)
                    {
                        // Formatted strings are used, so values come back as Excel displays them
                        // rather than as raw stored values.
                        cellValues[col] = worksheet.Cell(excelRow, col + 2).GetFormattedString();
                    }

                    rows.Add(new ImportRow
                    {
                        CellValues = cellValues,
                        ElementIds = elementIds
                    });

                    foreach (var eid in elementIds)
                        allElementIds.Add(eid);
                }

                result.Rows = rows;
                result.AllElementIds = allElementIds.ToList();
                // Unlike the "Id" sheet, this mapping sheet is optional and is left null when
                // absent.
                result.ElementMappingSheet = workbook.Worksheets.FirstOrDefault(w => w.Name == "_ElementMapping");

                result.IsValid = true;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed copy or open, is reported through ErrorMessage
                // rather than thrown to the caller.
                result.IsValid = false;
                result.ErrorMessage = $"Failed to parse Excel file: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Read the Element Id cell from the Id worksheet.
        /// Reads all filled cells from the row to handle IDs spanning multiple cells.
        /// </summary>
        private static List<ElementId> ParseElementIdsFromSheet(IXLWorksheet idSheet, int rowIndex)
        {
            var elementIds = new List<ElementId>();
            if (idSheet == null) return elementIds;

            var idRow = idSheet.Row(rowIndex);
            // A row with no used cells gives an empty list, which makes Parse skip that data row.
            var lastCell = idRow.LastCellUsed();
            if (lastCell == null) return elementIds;

            // Gather text from all used cells in this row
            int colCount = lastCell.Address.ColumnNumber;
            // Every column from 1 up to the last used cell is scanned, so IDs split across several
            // cells are all gathered.
            for (int col = 1; col <= colCount; col++)
            {
                string cellVal = idSheet.Cell(rowIndex, col).Value.ToString().Trim();

                // Skip empty cells or legacy blank separators
                if (string.IsNullOrEmpty(cellVal) || cellVal == "-")
                    continue;

                // A cell may hold several IDs separated by "|". For "101|102||abc" the parts give
                // 101 and 102, the empty part is skipped and "abc" fails parsing and is ignored.
                string[] idParts = cellVal.Split('|');
                foreach (var part in idParts)
                {
                    var trimmed = part.Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        if (long.TryParse(trimmed, out long idVal))
                        {
                            elementIds.Add(new ElementId(idVal));
                        }
                    }
                }
            }

            return elementIds;
        }

        private static string GetTrueDisplay(string dataType)
        {
            // The first "/"-separated option is taken as the text for true. For "Yes/No" the
            // result is "Yes"; a null data type falls back to the array and gives "True".
            var options = dataType?.Split('/') ?? new[] { "True", "False" };
            return options.Length > 0 ? options[0] : "True";
        }

        /// <summary>
        /// Create a ForgeTypeId for the Revit 2024/2025 API.
        /// ForgeTypeId.Id returns the full unit identifier which can be passed directly.
        /// </summary>
        private static ForgeTypeId CreateUnitTypeId(string unitId)
        {
            // Blank or "Default" unit IDs give null, meaning no explicit display unit.
            if (string.IsNullOrWhiteSpace(unitId) || unitId == "Default")
                return null;

            try
            {
                // Revit's ForgeTypeId.Id returns the full ID string (e.g., "autodesk.unit.unit:squareMeters-1.0.1")
                // We can create a ForgeTypeId with this ID string
                return new ForgeTypeId(unitId);
            }
            catch
            {
                // If construction throws, the column gets a null unit, the same result as
                // "Default", so one bad unit cell does not stop the import.
                return null;
            }
        }

    }
}
