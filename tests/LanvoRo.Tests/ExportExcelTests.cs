/*
 * Builds a two-door project on the Revit stubs and checks the Excel export view model: one
 * schedule written to its sheets, the parameter list offered for schedules, and settings written
 * and read back. Private members such as ExportSingleSchedule and _workbook are reached by
 * reflection, so renaming them fails these tests at run time, not at compile time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using LanvoRo.ExportExcel;
using Xunit;

namespace LanvoRo.Tests;

/// <summary>
/// Sharing the Settings collection with the other classes that use TempSettings makes xUnit run
/// them one after another, not in parallel.
/// </summary>
[Collection("Settings")]
public class ExportExcelTests
{
    // A project with the "Doors" schedule (Mark, Width) of two doors, active, and a second schedule.
    private static UIApplication Project()
    {
        var doc = new Document();
        var cat = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
        Definition mark = new InternalDefinition("Mark"), width = new InternalDefinition("Width");
        // The second width carries a thousands separator, so the export has to read "1,200.5" as
        // 1200.5 for the first test to pass.
        foreach (var (m, w) in new[] { ("D1", "900"), ("D2", "1,200.5") })
        {
            var door = doc.AddElement(new Element { Category = cat });
            door.AddParameter(new Parameter(mark, StorageType.String, m));
            door.AddParameter(new Parameter(width, StorageType.String, w));
        }
        var doors = ViewSchedule.CreateSchedule(doc, cat.Id);
        doors.Name = "Doors";
        // Only Mark and Width are added, which is why the header row is expected to hold just
        // those two.
        foreach (var f in doors.Definition.GetSchedulableFields().Where(f => f.GetName(doc) is "Mark" or "Width"))
            doors.Definition.AddField(f);
        // The second schedule gives AllViewsExtension an entry at index 1 for the settings test to
        // tick.
        ViewSchedule.CreateSchedule(doc, cat.Id).Name = "Sheet List";
        doc.ActiveView = doors;
        return new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
    }

    [Fact]
    public void ExportSchedule_WritesTitleAndBodyCells()
    {
        // TryNumberFormat asks for numeric cells; the culture choice at index 2 is the one under
        // which the test expects "1,200.5" to become 1200.5.
        var vm = new ExportExcelRevitViewModel(Project()) { Summary = false, TryNumberFormat = true, CultureFormatIndex = 2 };
        // The 1 becomes the sheet name prefix, as in "1.Doors".
        object[] args = { vm.AllViewsExtension[0], 1, System.Drawing.Color.White, XLBorderStyleValues.Thin, new List<ImageType>(), 0 };
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        Assert.True((bool)typeof(ExportExcelRevitViewModel).GetMethod("ExportSingleSchedule", flags).Invoke(vm, args));

        var ws = ((XLWorkbook)typeof(ExportExcelRevitViewModel).GetField("_workbook", flags).GetValue(vm)).Worksheet("1.Doors");
        Assert.Equal("Doors", ws.Cell(1, 1).GetString());
        Assert.True(ws.Cell(1, 1).IsMerged() && ws.Cell(1, 1).Style.Font.Bold);
        Assert.Equal(new[] { "Mark", "Width" }, new[] { ws.Cell(2, 1).GetString(), ws.Cell(2, 2).GetString() });
        // Body rows start at row 4, so D1 is on row 4 and D2 on row 5, both widths stored as
        // numbers rather than text.
        Assert.Equal("D2", ws.Cell(5, 1).GetString());
        Assert.Equal(900, ws.Cell(4, 2).Value.GetNumber());
        Assert.Equal(1200.5, ws.Cell(5, 2).Value.GetNumber());
    }

    [Fact]
    public void ExportSchedule_NameWithForbiddenCharacters_StillGetsItsSheets()
    {
        // Square brackets are not allowed in Excel sheet names; the extra sheet named by SheetName
        // is expected as "All  Doors ", each bracket turned into a space.
        var vm = new ExportExcelRevitViewModel(Project()) { SheetName = "All [Doors]" };
        var doors = vm.AllViewsExtension[0];
        doors.Name = doors.View.Name = "Doors 1/2'";
        object[] args = { doors, 1, System.Drawing.Color.White, XLBorderStyleValues.Thin, new List<ImageType>(), 0 };
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        Assert.True((bool)typeof(ExportExcelRevitViewModel).GetMethod("ExportSingleSchedule", flags).Invoke(vm, args));

        var wb = (XLWorkbook)typeof(ExportExcelRevitViewModel).GetField("_workbook", flags).GetValue(vm);
        // The schedule sheet name drops what Excel forbids: "1." plus "Doors 1/2'" gives "1.Doors
        // 1 2", the slash as a space and the trailing apostrophe gone, while the title cell keeps
        // the full name.
        Assert.Equal("Doors 1/2'", wb.Worksheet("1.Doors 1 2").Cell(1, 1).GetString());
        Assert.Equal("Doors 1/2'", wb.Worksheet("All  Doors ").Cell(1, 1).GetString());
    }

    [Fact]
    public void InitParameters_OffersNoneThenFirstScheduleParametersByName()
    {
        var doc = new Document();
        var first = doc.AddElement(new ViewSchedule());
        foreach (var name in new[] { "Zeta", "Alpha", "Alpha" })
            first.AddParameter(new Parameter(new InternalDefinition(name), StorageType.String, "x"));
        var second = doc.AddElement(new ViewSchedule());
        second.AddParameter(new Parameter(new InternalDefinition("Beta"), StorageType.String, "x"));
        var schedules = new List<ViewSchedule> { first, second };

        // Only the first schedule's parameters count: "<None>" leads, then its names sorted with
        // the duplicate Alpha kept once, and Beta from the second schedule is left out; both
        // copies of InitParametersClass must agree.
        var expected = new[] { "<None>", "Alpha", "Zeta" };
        Assert.Equal(expected, InitParametersClass.InitParameters(schedules).Select(p => p.ParamName));
        Assert.Equal(expected, ExportExcel.Helpers.InitParametersClass.InitParameters(schedules).Select(p => p.ParamName));
    }

    [Fact]
    public void Settings_AreReadBackWithPathAndTicks()
    {
        using var temp = new TempSettings();
        var uiApp = Project();
        var vm = new ExportExcelRevitViewModel(uiApp) { PathX = "/out/Doors.xlsx", TryNumberFormat = true, SeColorIndex = 5, AlignCenter = true };
        vm.AllViewsExtension[1].IsSelected = true;
        // General settings and the ticked schedules are written by separate calls and must be read
        // back by the matching Read methods.
        vm.WriteJson();
        vm.WriteJsonCheckedSchedules();

        var back = new ExportExcelRevitViewModel(uiApp);
        back.ReadJson();
        back.ReadJsonCheckedSchedules();
        Assert.Equal("/out/Doors.xlsx", back.PathX);
        Assert.True(back.TryNumberFormat && back.AlignCenter && back.AllViewsExtension[1].IsSelected);
        Assert.Equal(5, back.SeColorIndex);
    }
}
