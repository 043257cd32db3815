/*
 * Calls private helpers of ImportAsTextVm through reflection: listing a workbook's sheet names,
 * cleaning a sheet name, choosing the cell range to read and turning Excel widths and heights into
 * feet.
 */
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using LanvoRo.ImportAsText;
using Xunit;

namespace LanvoRo.Tests;

public class ImportAsTextTests
{
    /// <summary>
    /// Static is among the flags, so static helpers such as SanitizeName go through the same call
    /// with a null target.
    /// </summary>
    private static object Call(object vm, string name, params object[] args) =>
        typeof(ImportAsTextVm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(vm, args);

    private static ImportAsTextVm Vm()
    {
        var doc = new Document();
        return new ImportAsTextVm(new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) });
    }

    [Fact]
    public void SecondBrowse_ListsOnlyTheNewFilesSheets_AndNamesAreCleaned()
    {
        var vm = Vm();
        foreach (var sheets in new[] { new[] { "Old" }, new[] { "Room {A};1", "Doors" } })
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            using (var wb = new XLWorkbook())
            {
                foreach (var s in sheets) wb.AddWorksheet(s);
                wb.SaveAs(path);
            }
            Call(vm, "LoadWorksheetNames", path);
            File.Delete(path);
        }
        // The second browse replaces the list rather than adding to it, and its first sheet
        // becomes the selection.
        Assert.Equal(new[] { "Room {A};1", "Doors" }, vm.WorkSheetName);
        Assert.Equal("Room {A};1", vm.SeSheet);
        Assert.Equal("Room A1", Call(null, "SanitizeName", vm.SeSheet));
    }

    [Fact]
    public void Range_FollowsPrintAreaOrLastUsedCell_AndSizesConvertToFeet()
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("S");
        ws.Cell(6, 4).Value = "last";
        ws.PageSetup.PrintAreas.Add("B2:C3");
        var vm = Vm();
        // Reflection writes the out values back into this array: after the worksheet come first
        // row, first column, last row and last column.
        object[] size = { ws, 0, 0, 0, 0 };

        vm.PrintArea = true;
        Call(vm, "TryGetWorksheetSize", size);
        Assert.Equal(new object[] { 2, 2, 3, 3 }, size[1..]);
        vm.PrintArea = false;
        vm.AutoArea = true;
        Call(vm, "TryGetWorksheetSize", size);
        // The used range counts from A1, not from the first filled cell: D6 alone gives 1, 1, 6,
        // 4.
        Assert.Equal(new object[] { 1, 1, 6, 4 }, size[1..]);
        // Print-area mode on a sheet with no print area takes the used range too.
        vm.AutoArea = false;
        vm.PrintArea = true;
        ws.PageSetup.PrintAreas.Clear();
        Call(vm, "TryGetWorksheetSize", size);
        Assert.Equal(new object[] { 1, 1, 6, 4 }, size[1..]);

        // 10 width units at 7 px each plus 5 px is 75 px; 75 / 96 px per inch / 12 is about 0.0651
        // ft, times the 1.1 factor about 0.0716 ft.
        Assert.Equal((10 * 7.0 + 5) / 96 / 12 * 1.1, (double)Call(vm, "ConvertWidthToFeet", 10.0, 1.1), 9);
        // A 15 pt row is 15/72 in, so about 0.0174 ft.
        Assert.Equal(15 / 72.0 / 12, (double)Call(vm, "ConvertRowHeightToFeet", 15.0), 9);
    }
}
