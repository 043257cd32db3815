using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using LanvoRo.Others;
using LanvoRo.ThisApp;
using Xunit;

namespace LanvoRo.Tests;

public class SharedTests
{
    [Fact]
    public void SwitchCellNumberFormat_WritesNumberOnlyWhenAskedAndParsable()
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("S");
        var de = new CultureInfo("de-DE");
        ExcelStyle.SwitchCellNumberFormat(ws.Cell(1, 1), "1.234,5", true, de);
        ExcelStyle.SwitchCellNumberFormat(ws.Cell(1, 2), "12 mm", true, de);
        ExcelStyle.SwitchCellNumberFormat(ws.Cell(1, 3), "1,5", false, de);
        Assert.Equal(1234.5, ws.Cell(1, 1).Value.GetNumber());
        Assert.Equal("12 mm", ws.Cell(1, 2).Value.GetText());
        Assert.Equal("1,5", ws.Cell(1, 3).Value.GetText());
    }

    [Fact]
    public void CutStringLength_CutsToMaxAndKeepsNull()
    {
        Assert.Equal("Schedule", FixLongPath.CutStringLength("Schedule of doors", 8));
        Assert.Equal("Doors", FixLongPath.CutStringLength("Doors", 31));
        Assert.Null(FixLongPath.CutStringLength(null, 31));
    }

    [Fact]
    public void ExcelStyle_KeepsFirstSheetAndFontColours()
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Data");
        ws.Cell(1, 1).Value = "Unmodifiable";
        ws.Cell(1, 1).Style.Font.FontColor = XLColor.Red;
        ws.SetExcelStyle();
        wb.AddLanvoroInfo();
        Assert.Equal(XLColor.Red, ws.Cell(1, 1).Style.Font.FontColor);
        Assert.Equal(XLBorderStyleValues.Thin, ws.Cell(1, 1).Style.Border.TopBorder);
        Assert.Equal("Data", wb.Worksheet(1).Name);
        Assert.Equal(2, wb.Worksheets.Count);
    }

    [Fact]
    public void DeleteWarningSuper_DeletesWarningsAndLeavesErrors()
    {
        var warning = new FailureDefinitionId(Guid.NewGuid());
        var error = new FailureDefinitionId(Guid.NewGuid());
        FailureDefinition.CreateFailureDefinition(warning, FailureSeverity.Warning, "warning");
        FailureDefinition.CreateFailureDefinition(error, FailureSeverity.Error, "error");
        var doc = new Document();
        var seen = new List<FailureSeverity>();
        doc.Application.FailuresProcessing += (_, e) =>
            seen.AddRange(e.GetFailuresAccessor().GetFailureMessages().Select(f => f.GetSeverity()));

        TransactionStatus Run(params FailureDefinitionId[] failures)
        {
            using var t = new Transaction(doc, "T");
            t.Start();
            var options = t.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new DeleteWarningSuper());
            t.SetFailureHandlingOptions(options);
            foreach (var id in failures) doc.PostFailure(new FailureMessage(id));
            return t.Commit();
        }

        Assert.Equal(TransactionStatus.Committed, Run(warning));
        Assert.Empty(seen);
        Assert.Equal(TransactionStatus.RolledBack, Run(warning, error));
        Assert.Equal(new[] { FailureSeverity.Error }, seen);
    }
}
