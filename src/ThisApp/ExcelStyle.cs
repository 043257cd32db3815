using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Color = System.Drawing.Color;

namespace LanvoRo.ThisApp;

/// <summary>
/// Cell values and styling shared by the Excel exports.
/// </summary>
public static class ExcelStyle
{
    private const string InfoSheetName = "LanvoRo Info";

    /// <summary>
    /// Writes the value: a number when tryNumberFormat is on and the text parses in the culture
    /// (null culture: the current one), else the text as it is.
    /// </summary>
    public static void SwitchCellNumberFormat(IXLCell cell, string value, bool tryNumberFormat, CultureInfo culture)
    {
        if (tryNumberFormat && !string.IsNullOrWhiteSpace(value)
            && double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, culture ?? CultureInfo.CurrentCulture, out double number))
        {
            cell.Value = number;
            return;
        }
        cell.Value = value ?? string.Empty;
    }

    /// <summary>
    /// Thin borders and vertical centring on the used range; fills and font colours stay.
    /// </summary>
    public static void SetExcelStyle(this IXLWorksheet ws)
    {
        IXLRange range = ws.RangeUsed();
        if (range == null) return;
        SetBorders(range, XLBorderStyleValues.Thin);
        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    /// <summary>
    /// Borders of the given style, alignment, and the first row filled with color when
    /// headerColorCheck.
    /// </summary>
    public static void SetExcelStyle(IXLWorksheet ws, XLBorderStyleValues borderStyle, bool headerColorCheck, Color color, bool alignCenter)
    {
        SetExcelStyle(ws, borderStyle, alignCenter);
        IXLRange range = ws.RangeUsed();
        if (range == null || !headerColorCheck) return;
        FillHeader(range.FirstRow().AsRange(), color);
    }

    /// <summary>
    /// Borders of the given style and centre or left alignment on the used range; merged titles
    /// stay centred.
    /// </summary>
    public static void SetExcelStyle(IXLWorksheet ws, XLBorderStyleValues borderStyle, bool alignCenter)
    {
        IXLRange range = ws.RangeUsed();
        if (range == null) return;
        SetBorders(range, borderStyle);
        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        range.Style.Alignment.Horizontal = alignCenter ? XLAlignmentHorizontalValues.Center : XLAlignmentHorizontalValues.Left;
        foreach (IXLRange merged in ws.MergedRanges)
            merged.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    /// <summary>
    /// Styles one schedule appended to the summary sheet below startRow: its title merged over the
    /// body width, its first row bold and filled with color when headerColorCheck. brightness is
    /// the colour's perceived brightness (0-255); at most 186 takes a white font.
    /// </summary>
    public static void SetExcelStyleSummary(IXLWorksheet ws, Color color, int headerRows, int startRow, bool headerColorCheck, TableSectionData body, out double brightness)
    {
        brightness = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
        int firstRow = startRow + 1;
        int lastColumn = Math.Max(1, body.NumberOfColumns);
        IXLRange header = ws.Range(firstRow, 1, firstRow, lastColumn);
        // A title row with one used cell is merged across the body width, as on separate sheets.
        for (int row = firstRow; row < firstRow + headerRows; row++)
        {
            if (ws.Row(row).CellsUsed().Count() != 1) continue;
            IXLRange title = ws.Range(row, 1, row, lastColumn).Merge();
            title.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }
        header.Style.Font.Bold = true;
        if (!headerColorCheck) return;
        FillHeader(header, color);
    }

    /// <summary>
    /// Adds an info sheet after the existing ones (a former one is replaced), so the first sheet
    /// stays the data the imports read.
    /// </summary>
    public static void AddLanvoroInfo(this XLWorkbook wb) => AddLanvoroInfo((IXLWorkbook)wb);

    // Plain form for callers that name it through `using static` (which imports no extension methods).
    public static void AddLanvoroInfo(IXLWorkbook wb)
    {
        if (wb.Worksheets.TryGetWorksheet(InfoSheetName, out IXLWorksheet old))
            old.Delete();
        IXLWorksheet ws = wb.Worksheets.Add(InfoSheetName);
        ws.Cell(1, 1).Value = "Exported by";
        ws.Cell(1, 2).Value = AppConfig.Instance.AppName;
        ws.Cell(2, 1).Value = "Version";
        ws.Cell(2, 2).Value = AppConfig.AssemVersion;
        ws.Cell(3, 1).Value = "Date";
        ws.Cell(3, 2).Value = DateTime.Now;
        ws.Cell(4, 1).Value = "Web";
        ws.Cell(4, 2).Value = AppConfig.Instance.AppWeb;
        ws.Column(1).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();
    }

    private static void SetBorders(IXLRange range, XLBorderStyleValues borderStyle)
    {
        range.Style.Border.OutsideBorder = borderStyle;
        range.Style.Border.InsideBorder = borderStyle;
    }

    private static void FillHeader(IXLRange header, Color color)
    {
        header.Style.Fill.BackgroundColor = XLColor.FromColor(color);
        header.Style.Font.Bold = true;
        if (0.299 * color.R + 0.587 * color.G + 0.114 * color.B <= 186)
            header.Style.Font.FontColor = XLColor.White;
    }
}
