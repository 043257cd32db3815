using System.IO;
using System.Linq;
using System.Reflection;
using ClosedXML.Excel;
using LanvoRo.DynamicData;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.DynamicData.Services;
using LanvoRo.ThisApp;
using Newtonsoft.Json;
using Xunit;

namespace LanvoRo.Tests;

// Schedule Link: ExportScheduleData(doc, ...) and ImportExcel name WPF types (message boxes,
// progress windows), so the layout and the import are checked through the methods they rest on.
[Collection("Settings")]
public class ScheduleLinkTests
{
    private static object Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);

    [Fact]
    public void SyncPathIsSavedBesideTheBoxTab()
    {
        var old = AppConfig.Instance.Paths;
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            AppConfig.Instance.Paths = new AppPaths(dir);
            Directory.CreateDirectory(AppConfig.Instance.Paths.AppFolderPath);
            var file = AppConfig.Instance.Paths.DynamicDataSettingsPath;
            File.WriteAllText(file, "{\"TabCheck1\":false,\"TabCheck2\":true,\"PathX\":\"old.xlsx\"}");

            var cmd = new ExportScheduleDataCmd();
            Call(cmd, "SaveLastPath", "/tmp/Door Schedule.xlsx");
            var saved = JsonConvert.DeserializeObject<DynamicDataSettings>(File.ReadAllText(file));
            Assert.True(saved.TabCheck2);
            Assert.False(saved.TabCheck1);
            Assert.Equal("/tmp/Door Schedule.xlsx", saved.PathX);

            ExportScheduleDataCmd.OutputPath = null;
            Call(cmd, "ReadPathJson");
            Assert.Equal("/tmp/Door Schedule.xlsx", ExportScheduleDataCmd.OutputPath);
        }
        finally
        {
            AppConfig.Instance.Paths = old;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ParserReadsServicesLayout()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "services.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Doors");
            string[] meta = { "Comments", "-1010106", "Text", "autodesk.spec:spec.string-2.0.0", "String", "Modifiable", "Default" };
            ws.Cell(1, 1).Value = "LanvoRo";
            for (var r = 0; r < meta.Length; r++) ws.Cell(r + 1, 2).Value = meta[r];
            ws.Cell(8, 1).Value = "✌\uFE0E㋡";
            ws.Cell(9, 1).Value = "🍀"; ws.Cell(9, 2).Value = "hello";
            ws.Cell(10, 2).Value = "spacer";
            ws.Cell(11, 1).Value = "🍀"; ws.Cell(11, 2).Value = "no element";
            var ids = wb.AddWorksheet("Id");
            ids.Cell(9, 1).Value = "101|"; ids.Cell(9, 2).Value = "102";
            ids.Cell(11, 1).Value = "-";
            wb.SaveAs(path);
        }

        using var data = ExcelDataParser.Parse(path, out var temp);
        Assert.True(data.IsValid, data.ErrorMessage);
        Assert.Null(temp);
        Assert.Equal("Modifiable", data.ParameterDescriptors.Single().CanModify);
        var row = Assert.Single(data.Rows);
        Assert.Equal(new long[] { 101, 102 }, row.ElementIds.Select(i => i.Value));
        Assert.Equal("hello", row.CellValues.Single());
        Assert.Equal(2, data.AllElementIds.Count);
        Assert.Null(data.ElementMappingSheet);
    }
}
