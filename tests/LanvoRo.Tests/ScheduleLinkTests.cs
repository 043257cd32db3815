/*
 * Tests both Schedule Link implementations, the one in LanvoRo.DynamicData and the one in its
 * Services namespace, against stub schedules. They check the sheet layout an export writes (the
 * mark in A1, rows 1 to 7 describing each column, the ElementId header on row 8 and ids below),
 * sorting by a material field, the parsers the import relies on, saving the last path, reading a
 * services workbook and group type cleanup. Private members are reached by reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using LanvoRo.DynamicData;
using LanvoRo.DynamicData.Helpers;
using ExcelDataParser = LanvoRo.DynamicData.Services.ExcelDataParser;
using Newtonsoft.Json;
using Xunit;

namespace LanvoRo.Tests;

// Schedule Link: ExportScheduleData(doc, ...) and ImportExcel name WPF types (message boxes,
// progress windows), so the layout and the import are checked through the methods they rest on.
[Collection("Settings")]
public class ScheduleLinkTests
{
    /// <summary>
    /// Looks the method up on the target's runtime type; a missing method makes the null-forgiving
    /// lookup fail with a NullReferenceException at Invoke.
    /// </summary>
    private static object Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);

    /// <summary>
    /// For static methods of T, invoked with no instance.
    /// </summary>
    private static object CallStatic<T>(string name, params object[] args) =>
        typeof(T).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// Wraps a new definition in a ParameterElement added to the document, attaches a parameter
    /// with that definition and value to the element and returns that parameter.
    /// </summary>
    private static Parameter Param(Document doc, Element e, string name, ForgeTypeId spec, StorageType st, object value) =>
        e.AddParameter(new Parameter(doc.AddElement(new ParameterElement(new InternalDefinition(name, dataType: spec))).GetDefinition(), st, value));

    [Fact]
    public void ExportWritesLayoutForStandInSchedule()
    {
        var doc = new Document();
        var cat = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
        var type = doc.AddElement(new FamilySymbol { Name = "Type A", Category = cat });
        var elems = new List<FamilyInstance>();
        for (var i = 0; i < 2; i++)
        {
            var e = doc.AddElement(new FamilyInstance { Category = cat });
            e.ChangeTypeId(type.Id);
            // The type parameter holds the FamilySymbol's id, which the export is expected to mark
            // as ElementId in row 6.
            e.AddParameter(new Parameter(new InternalDefinition("Type", BuiltInParameter.ELEM_TYPE_PARAM), StorageType.ElementId, type.Id));
            Param(doc, e, "Comments", SpecTypeId.String, StorageType.String, "c" + i);
            // Read-only, so its column must be marked Unmodifiable.
            Param(doc, e, "Volume", SpecTypeId.Volume, StorageType.Double, 2.0).IsReadOnly = true;
            Param(doc, e, "Mark", SpecTypeId.String, StorageType.String, "m");
            // 1100 mm in Revit's internal feet: 1100 / 304.8 is about 3.609.
            Param(doc, e, "Length", SpecTypeId.Length, StorageType.Double, 1100 / 304.8);
            elems.Add(e);
        }
        var vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        // Mark is hidden below, so the visible Type, Comments, Volume and Length fill columns 2 to
        // 5, and column 1 is left for the mark, the ElementId header and the ids.
        foreach (var name in new[] { "Mark", "Type", "Comments", "Volume", "Length" })
            vs.Definition.AddField(vs.Definition.GetSchedulableFields().First(f => f.GetName(doc) == name));
        // A hidden field before a length shown in metres.
        vs.Definition.GetField(0).IsHidden = true;
        vs.Definition.GetField(4).SetFormatOptions(new FormatOptions(UnitTypeId.Meters));

        // Ids come back as strings in the order the elements were made; unDeleted is handed to the
        // command below.
        var (ids, names) = new GetElementsForExport(doc, vs).GetScheduleElementsInfo(out _, out var multiCat, out var unDeleted);
        Assert.Equal(elems.Select(e => e.Id.Value.ToString()), ids);
        var cmd = new ExportScheduleDataCmd();
        // The layout step is called on its own, so _unDelRows is given the value the lookup above
        // produced.
        typeof(ExportScheduleDataCmd).GetField("_unDelRows", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(cmd, unDeleted);
        var fields = (List<ScheduleField>)Call(cmd, "CheckField", vs);
        var prList = fields.Select(f => elems[0].Parameters.First(p => p.Id == f.ParameterId)).ToList();
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("S");
        Call(cmd, "SetExcelLanvoroInfo", ws, prList, new List<int>(), fields.Count, vs, ids, names, fields, false, multiCat);

        Assert.Equal("LanvoRo", ws.Cell(1, 1).GetString());
        Assert.Equal("ElementId", ws.Cell(8, 1).GetString());
        Assert.Equal(new[] { "Type", "Comments", "Volume" }, Enumerable.Range(2, 3).Select(c => ws.Cell(1, c).GetString()));
        // The id in row 2 under the Comments header must be prList[1]'s, so the hidden Mark is not
        // among the fields CheckField returns.
        Assert.Equal(prList[1].Id.Value.ToString(), ws.Cell(2, 3).GetString());
        Assert.Equal(new[] { "ElementId", "Modifiable", "Unmodifiable" }, Enumerable.Range(2, 3).Select(c => ws.Cell(6, c).GetString()));
        // Element ids fill column 1 from row 9, one row per element.
        Assert.Equal(ids, new[] { ws.Cell(9, 1).GetString(), ws.Cell(10, 1).GetString() });

        // Row 7 holds the Length column's own unit, so importing the shown metres gives back 1100 mm.
        Assert.Equal(UnitTypeId.Meters.TypeId, ws.Cell(7, 5).GetString());
        // A shown length from the schedule, in metres, is parsed as a plain number; converted from
        // the row-7 unit, 1.1 m gives back 1100 / 304.8 ft.
        var args = new object[] { vs.GetCellText(SectionType.Body, 2, 3), 0.0 };
        Assert.True((bool)Call(new ImportScheduleData(), "TryParseNumber", args));
        var unit = (ForgeTypeId)CallStatic<ImportScheduleData>("CreateUnitTypeId", ws.Cell(7, 5).GetString());
        Assert.Equal(1100 / 304.8, UnitUtils.ConvertToInternalUnits((double)args[1], unit), 9);
    }

    [Fact]
    public void ServicesExportTakesUnitRowFromVisibleFields()
    {
        var doc = new Document();
        var cat = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
        var e = doc.AddElement(new FamilyInstance { Category = cat });
        Param(doc, e, "Mark", SpecTypeId.String, StorageType.String, "m");
        Param(doc, e, "Comments", SpecTypeId.String, StorageType.String, "c");
        Param(doc, e, "Length", SpecTypeId.Length, StorageType.Double, 1.0);
        var vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        foreach (var name in new[] { "Mark", "Comments", "Length" })
            vs.Definition.AddField(vs.Definition.GetSchedulableFields().First(f => f.GetName(doc) == name));
        vs.Definition.GetField(0).IsHidden = true;
        // Only Length gets its own format, so Comments' unit cell is expected to read "Default".
        vs.Definition.GetField(2).SetFormatOptions(new FormatOptions(UnitTypeId.Meters));

        // The Services command takes a single id list and no separate names, so its arguments
        // differ from the first test's.
        var cmd = new LanvoRo.DynamicData.Services.ExportScheduleDataCmd();
        var fields = (List<ScheduleField>)Call(cmd, "CheckField", vs);
        var prList = fields.Select(f => e.Parameters.First(p => p.Id == f.ParameterId)).ToList();
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("S");
        Call(cmd, "SetExcelLanvoroInfo", ws, prList, new List<int>(), fields.Count, vs, new List<string> { e.Id.Value.ToString() }, fields, false, false, null);

        // Column C is Length, the second visible field: its unit row holds its own unit.
        Assert.Equal("Default", ws.Cell(7, 2).GetString());
        Assert.Equal(UnitTypeId.Meters.TypeId, ws.Cell(7, 3).GetString());
    }

    [Fact]
    public void ServicesSortReadsMaterialFields()
    {
        var doc = new Document();
        var cat = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
        // The Finish definition lives on a ParameterElement so a material field can point at its
        // id.
        var finishElem = doc.AddElement(new ParameterElement(new InternalDefinition("Finish", dataType: SpecTypeId.String)));
        var finish = finishElem.GetDefinition();
        var elems = new List<FamilyInstance>();
        foreach (var value in new[] { "B", "A" })
        {
            var material = doc.AddElement(new Material { Name = value });
            // Each material's Finish equals its name; B is added first, then A.
            material.AddParameter(new Parameter(finish, StorageType.String, value));
            var e = doc.AddElement(new FamilyInstance { Category = cat });
            e.MaterialIds.Add(material.Id);
            elems.Add(e);
        }
        var vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        var field = vs.Definition.AddField(ScheduleFieldType.Material, finishElem.Id);
        vs.Definition.AddSortGroupField(new ScheduleSortGroupField(field.FieldId));

        // rows is passed by ref to the Services lookup, which returns only the ids.
        var rows = 0;
        var ids = new LanvoRo.DynamicData.Services.GetElementsForExport(doc, vs).GetScheduleElementsInfo(out _, ref rows, out _);
        // Rows follow the material's Finish: "A" (second element) before "B".
        Assert.Equal(new[] { elems[1].Id.Value.ToString(), elems[0].Id.Value.ToString() }, ids);
    }

    [Fact]
    public void ImportReadsIdsNumbersAndTypeParameters()
    {
        // Pipe-separated ids: the non-number and the empty part are skipped.
        var ids = (List<ElementId>)CallStatic<ImportScheduleData>("ParseElementIds", "12345|x||67890");
        Assert.Equal(new long[] { 12345, 67890 }, ids.Select(i => i.Value));
        var args = new object[] { "1200 mm", 0.0 };
        Assert.True((bool)Call(new ImportScheduleData(), "TryParseNumber", args));
        // The unit text is dropped and the number kept as written, with no conversion: "1200 mm"
        // gives 1200.
        Assert.Equal(1200.0, args[1]);
        // From "Yes/No" the part before the slash is the value shown for true.
        Assert.Equal("Yes", CallStatic<ImportScheduleData>("GetTrueDisplay", "Yes/No"));

        // A parameter missing on the instance is looked up on the type.
        var doc = new Document();
        var type = doc.AddElement(new FamilySymbol());
        var inst = doc.AddElement(new FamilyInstance());
        var width = Param(doc, type, "Width", SpecTypeId.Length, StorageType.Double, 1.0);
        object Map(Element e) => CallStatic<ImportScheduleData>("BuildParameterMap", e.Parameters);
        // Width lives only on the type, so the lookup by its id falls back to the type's map and
        // returns that very Parameter.
        Assert.Same(width, CallStatic<ImportScheduleData>("GetParameterById", Map(inst), Map(type), width.Id.Value.ToString()));
    }

    [Fact]
    public void SyncPathIsSavedBesideTheBoxTab()
    {
        using (new TempSettings())
        {
            var file = AppConfig.Instance.Paths.DynamicDataSettingsPath;
            // The file starts with both tab flags and an old path, to show that saving a path
            // keeps the flags.
            File.WriteAllText(file, "{\"TabCheck1\":false,\"TabCheck2\":true,\"PathX\":\"old.xlsx\"}");

            var cmd = new ExportScheduleDataCmd();
            Call(cmd, "SaveLastPath", "/tmp/Door Schedule.xlsx");
            var saved = JsonConvert.DeserializeObject<DynamicDataSettings>(File.ReadAllText(file));
            Assert.True(saved.TabCheck2);
            Assert.False(saved.TabCheck1);
            Assert.Equal("/tmp/Door Schedule.xlsx", saved.PathX);

            // OutputPath is static, so it is cleared first; ReadPathJson must then fill it from
            // the file.
            ExportScheduleDataCmd.OutputPath = null;
            Call(cmd, "ReadPathJson");
            Assert.Equal("/tmp/Door Schedule.xlsx", ExportScheduleDataCmd.OutputPath);
        }
    }

    [Fact]
    public void ParserReadsServicesLayout()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "services.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Doors");
            // Rows 1 to 7 of column B describe the single data column; the parser is expected to
            // read row 6 as CanModify.
            string[] meta = { "Comments", "-1010106", "Text", "autodesk.spec:spec.string-2.0.0", "String", "Modifiable", "Default" };
            ws.Cell(1, 1).Value = "LanvoRo";
            for (var r = 0; r < meta.Length; r++) ws.Cell(r + 1, 2).Value = meta[r];
            // Row 8 carries a marker string in column A; data rows are marked in column A as well.
            ws.Cell(8, 1).Value = "✌\uFE0E㋡";
            ws.Cell(9, 1).Value = "🍀"; ws.Cell(9, 2).Value = "hello";
            ws.Cell(10, 2).Value = "spacer";
            // Row 10 has no mark and row 11 maps to "-" on the Id sheet, so only row 9 becomes a
            // data row.
            ws.Cell(11, 1).Value = "🍀"; ws.Cell(11, 2).Value = "no element";
            var ids = wb.AddWorksheet("Id");
            // A row's ids come from the same row of the Id sheet; here the two cells give 101 and
            // 102, the trailing pipe adding nothing.
            ids.Cell(9, 1).Value = "101|"; ids.Cell(9, 2).Value = "102";
            ids.Cell(11, 1).Value = "-";
            wb.SaveAs(path);
        }

        using var data = ExcelDataParser.Parse(path, out var temp);
        Assert.True(data.IsValid, data.ErrorMessage);
        // No temporary copy of the file is expected, and no mapping sheet is reported.
        Assert.Null(temp);
        Assert.Equal("Modifiable", data.ParameterDescriptors.Single().CanModify);
        var row = Assert.Single(data.Rows);
        Assert.Equal(new long[] { 101, 102 }, row.ElementIds.Select(i => i.Value));
        Assert.Equal("hello", row.CellValues.Single());
        Assert.Equal(2, data.AllElementIds.Count);
        Assert.Null(data.ElementMappingSheet);
    }

    [Fact]
    public void RegroupCleanupKeepsUnrelatedGroupTypes()
    {
        var doc = new Document();
        var unrelated = doc.AddElement(new GroupType { Name = "User Type" });
        var oldType = doc.AddElement(new GroupType { Name = "Desk_old_ab12" });
        var placedType = doc.AddElement(new GroupType { Name = "Desk" });
        doc.AddElement(new Group()).ChangeTypeId(placedType.Id);

        // Only ids in the passed set are candidates: the old type has no placed group and is
        // deleted, the placed type is kept, and the user type, outside the set, stays.
        Call(new ImportScheduleData(), "DeleteEmptyGroupTypes", doc, new HashSet<ElementId> { oldType.Id, placedType.Id });
        Assert.NotNull(doc.GetElement(unrelated.Id));
        Assert.Null(doc.GetElement(oldType.Id));
        Assert.NotNull(doc.GetElement(placedType.Id));
    }
}
