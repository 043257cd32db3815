/*
 * Exercises the family parameter tools on stub family documents: which parameters an export keeps,
 * how text formulas are quoted on import, what a ParameterExtension records of one parameter, and
 * reading a shared parameter file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using LanvoRo.ParameterFormula;
using LanvoRo.ParameterFormula.Config;
using Xunit;

namespace LanvoRo.Tests;

public class ParameterFormulaTests
{
    private static Document Family(string title, params string[] names)
    {
        var doc = new Document(title: title, isFamilyDocument: true);
        // Each name becomes a non-instance length parameter in the Dimensions group.
        foreach (var name in names) doc.FamilyManager.AddParameter(name, GroupTypeId.Dimensions, SpecTypeId.Length, false);
        return doc;
    }

    [Fact]
    public void Export_KeepsParametersEveryFamilyHas_WithFormulas_EditableFirst()
    {
        var a = Family("A", "W", "H", "OnlyA");
        var b = Family("B", "W", "H");
        a.FamilyManager.get_Parameter("W").IsReadOnly = true;
        a.FamilyManager.SetFormula(a.FamilyManager.get_Parameter("H"), "OnlyA*2");
        // The constructor runs the whole export behind dialogs; only the parameter pass is called.
        var export = (ExportParameterFormula)RuntimeHelpers.GetUninitializedObject(typeof(ExportParameterFormula));

        // Only W and H exist in both families, so OnlyA is dropped, and H keeps the formula set in
        // family A.
        var rows = export.GetNewSameParameters([a, b]);

        Assert.Equal(["H", "W"], rows.Select(r => r.ParameterName));
        Assert.Equal("OnlyA*2", rows[0].PrFormula);
        // W being read-only in family A alone is enough to make it ReadOnly and place it after the
        // editable H.
        Assert.Equal(["Custom", "ReadOnly"], rows.Select(r => r.PrTypeName));
    }

    [Fact]
    public void Import_QuotesTextFormulasOnce()
    {
        var import = (ImportParameterFormula)RuntimeHelpers.GetUninitializedObject(typeof(ImportParameterFormula));
        // Text is trimmed and wrapped in quotes; an already quoted value is not quoted again, and
        // empty text becomes a pair of quotes.
        Assert.Equal("\"Abc\"", import.AddQuotesIfNeeded(" Abc "));
        Assert.Equal("\"Abc\"", import.AddQuotesIfNeeded("\"Abc\""));
        Assert.Equal("\"\"", import.AddQuotesIfNeeded(""));
    }

    [Fact]
    public void ParameterExtension_SnapshotsCurrentValueAndElementIdOptions()
    {
        var doc = Family("Table", "W");
        var fm = doc.FamilyManager;
        var steel = doc.AddElement(new Material { Name = "Steel" });
        doc.AddElement(new Material { Name = "Oak" });
        var mat = fm.AddBuiltInParameter(new InternalDefinition("Mat"), StorageType.ElementId, true);
        var shared = fm.AddParameter(new ExternalDefinition("S", Guid.NewGuid(), SpecTypeId.String), GroupTypeId.Data, false);
        fm.NewType("T1");
        // W is set to 2.5 on the new type T1, which the snapshot shows as "2.5".
        fm.Set(fm.get_Parameter("W"), 2.5);
        fm.Set(mat, steel.Id);

        var w = new ParameterExtension(fm.get_Parameter("W"), doc);
        var m = new ParameterExtension(mat, doc);
        var s = new ParameterExtension(shared, doc);

        Assert.Equal(("W", "Custom", "2.5", true, true), (w.ParameterName, w.PrTypeName, w.PrValue, w.NewName, w.CanChangeGroup));
        Assert.True(m.IsElementIdParam);
        Assert.Equal("True", m.PrInstance);
        // Materials are offered sorted by name, Oak before Steel, though Steel was added first.
        Assert.Equal(["Oak", "Steel"], m.ElementIdOptions.Select(o => o.Name));
        Assert.Equal(("Shared", false, true), (s.PrTypeName, s.NewName, s.CanChangeScope));
    }

    [Fact]
    public void SharedParamParser_ReadsGroupsAndParams_ReportsMalformedRow()
    {
        var path = Path.GetTempFileName();
        // Tab-separated sections: *META, *GROUP and *PARAM header lines, each followed by its
        // rows; a PARAM row names its group by the id in its sixth column.
        var lines = new[]
        {
            "# This is a Revit shared parameter file.", "*META\tVERSION\tMINVERSION", "META\t2\t1",
            "*GROUP\tID\tNAME", "GROUP\t1\tIdentity", "GROUP\t2\tDimensions",
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE",
            $"PARAM\t{Guid.NewGuid()}\tMark2\tTEXT\t\t1\t1\t\t1", $"PARAM\t{Guid.NewGuid()}\tDepth\tLENGTH\t\t2\t1\t\t1",
        };
        try
        {
            File.WriteAllLines(path, lines);
            Assert.True(SharedParamParser.ParseSharedParamFile(path, out var groups, out var items, out _));
            Assert.Equal(["Identity", "Dimensions"], groups);
            // Each parameter gets the name of the group whose id it gives: 1 is Identity, 2 is
            // Dimensions.
            Assert.Equal(["Mark2:Identity", "Depth:Dimensions"], items.Select(i => i.Name + ":" + i.GroupName));

            File.AppendAllLines(path, ["PARAM\tnot-a-guid\tBad\tTEXT\t\t1\t1\t\t1"]);
            Assert.False(SharedParamParser.ParseSharedParamFile(path, out _, out _, out var diagnostic));
            Assert.Contains("Line 10", diagnostic);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
