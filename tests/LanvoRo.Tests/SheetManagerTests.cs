/*
 * Drives the sheet manager view model through reflection: loading sheets into grid rows, writing
 * edited rows back to sheets, the detail-number increment and the crop-sync swap command. Each
 * document holds one titleblock type and two sheets: A102, with no titleblock and an issue date,
 * and A101, with the titleblock and one 1:50 plan viewport. A102 is created first, so the asserted
 * A101, A102 row order does not just follow creation order.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using LanvoRo.SheetManager;
using LanvoRo.SheetManager.Dialogs.SyncCrop;
using LanvoRo.SheetManager.ViewModels;
using Xunit;

namespace LanvoRo.Tests
{
    public class SheetManagerTests
    {
        // SheetManagerVm's constructor opens Revit-owned windows (no WPF here): the tests build it
        // bare on a stand-in document and run its loading, applying and numbering methods.
        private static SheetManagerVm Vm(Document doc)
        {
            // No constructor runs, so every field is null except those set below; any method that
            // reads another field would throw.
            var vm = (SheetManagerVm)RuntimeHelpers.GetUninitializedObject(typeof(SheetManagerVm));
            Set(vm, "_doc", doc);
            // The field behind the Sheets property is written directly because the skipped
            // constructor would have filled it.
            Set(vm, "<Sheets>k__BackingField", new ObservableCollection<SheetItemVm>());
            Set(vm, "<AvailableTitleblocks>k__BackingField", new ObservableCollection<FamilySymbol>());
            return vm;
        }

        /// <summary>
        /// Only non-public instance members are found; a renamed or public member gives null here,
        /// and the test fails with a NullReferenceException.
        /// </summary>
        private static void Set(object o, string field, object value) =>
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        /// <summary>
        /// Exceptions thrown inside the invoked method arrive wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

        private static Document Doc(out FamilySymbol titleblock, out ViewSheet a101, out ViewSheet a102)
        {
            var doc = new Document();
            titleblock = doc.AddElement(new FamilySymbol { Name = "A1", FamilyName = "Titleblock", Category = Category.GetCategory(doc, BuiltInCategory.OST_TitleBlocks) });
            a102 = ViewSheet.Create(doc, ElementId.InvalidElementId);
            a102.SheetNumber = "A102";
            a102.get_Parameter(BuiltInParameter.SHEET_ISSUE_DATE).Set("2024-05-01");
            a101 = ViewSheet.Create(doc, titleblock.Id);
            a101.SheetNumber = "A101";
            a101.Name = "Plans";
            var plan = doc.AddElement(new View(ViewType.FloorPlan) { Name = "L1", Scale = 50 });
            Viewport.Create(doc, a101.Id, plan.Id, XYZ.Zero);
            return doc;
        }

        [Fact]
        public void LoadData_FillsOneRowPerSheet()
        {
            var doc = Doc(out var titleblock, out _, out _);
            var vm = Vm(doc);

            // Both LoadData arguments are passed as null; the method returns true when loading
            // succeeds.
            Assert.True((bool)Call(vm, "LoadData", null, null));

            Assert.Equal(new[] { "A101", "A102" }, vm.Sheets.Select(s => s.SheetNumber));
            var row = vm.Sheets[0];
            Assert.Equal("Plans", row.SheetName);
            // The row's selection is the same object as the single list entry, so a selection
            // matches a list item by reference.
            Assert.Same(vm.AvailableTitleblocks.Single(), row.SelectedTitleblock);
            Assert.Equal(titleblock.Id, row.SelectedTitleblock.Id);
            Assert.Equal(1, row.PlacedViewCount);
            // The scale comes from the placed 1:50 plan and is shown as "50".
            Assert.Equal("50", row.Scale);
            Assert.Null(vm.Sheets[1].SelectedTitleblock);
            Assert.Equal("2024-05-01", vm.Sheets[1].IssuedDate);
        }

        [Fact]
        public void ApplyGridEdits_WritesRowsToSheets()
        {
            var doc = Doc(out var titleblock, out var a101, out var a102);
            var vm = Vm(doc);
            // LoadData is not called here, so the titleblock list is filled by hand.
            vm.AvailableTitleblocks.Add(titleblock);
            var row1 = new SheetItemVm(a101, vm.AvailableTitleblocks, titleblock, null, null, null);
            var row2 = new SheetItemVm(a102, vm.AvailableTitleblocks, null, null, null, null);
            vm.Sheets.Add(row1);
            vm.Sheets.Add(row2);

            // Numbers swapped, new name, date and sheet-list flag; the title block moves to the other sheet.
            row1.SheetNumber = "A102";
            row2.SheetNumber = "A101";
            row1.SheetName = "General";
            row1.IssuedDate = "2025-01-31";
            row1.AppearsInSheetList = false;
            row1.SelectedTitleblock = null;
            row2.SelectedTitleblock = titleblock;
            // Both numbers end up swapped, so applying must get past the step where one sheet's
            // new number is still held by the other.
            Call(vm, "ApplyGridEditsToRevit");

            Assert.Equal("A102", a101.SheetNumber);
            Assert.Equal("A101", a102.SheetNumber);
            Assert.Equal("General", a101.Name);
            Assert.Equal("2025-01-31", a101.get_Parameter(BuiltInParameter.SHEET_ISSUE_DATE).AsString());
            Assert.Equal(0, a101.get_Parameter(BuiltInParameter.SHEET_SCHEDULED).AsInteger());
            // A collector scoped to a sheet's id lists the titleblock instances on that sheet:
            // none remain on A101 and one is now on A102.
            Assert.Empty(new FilteredElementCollector(doc, a101.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)));
            Assert.Single(new FilteredElementCollector(doc, a102.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)));
        }

        [Fact]
        public void ApplyGridEdits_ClashingNumberKeepsTheOldOne()
        {
            var doc = Doc(out var titleblock, out var a101, out var a102);
            var vm = Vm(doc);
            var row1 = new SheetItemVm(a101, vm.AvailableTitleblocks, titleblock, null, null, null);
            vm.Sheets.Add(row1);
            vm.Sheets.Add(new SheetItemVm(a102, vm.AvailableTitleblocks, null, null, null, null));

            // A102 is held by the other sheet: the sheet and its row keep A101.
            row1.SheetNumber = "A102";
            // The other row keeps A102, so the new number clashes and is refused.
            Call(vm, "ApplyGridEditsToRevit");

            // The row is reset to A101 as well, so the grid matches the model.
            Assert.Equal(("A101", "A101", "A102"), (a101.SheetNumber, row1.SheetNumber, a102.SheetNumber));
        }

        /// <summary>
        /// "A1" +1 gives "A2"; "A-A" +2 moves each letter part, giving "C-C"; "01" +3 keeps its
        /// width, giving "04"; "Z" +1 carries to "AA"; index 0 returns the start unchanged.
        /// </summary>
        [Theory]
        [InlineData("A1", 1, "A2")]
        [InlineData("A-A", 2, "C-C")]
        [InlineData("01", 3, "04")]
        [InlineData("Z", 1, "AA")]
        [InlineData("SEC", 0, "SEC")]
        public void GetNextDetailNumber_IncrementsBySectionIndex(string start, int index, string expected)
        {
            // The object needs no fields set, since the increment works only on its arguments.
            var vm = RuntimeHelpers.GetUninitializedObject(typeof(SheetManagerVm));
            Assert.Equal(expected, Call(vm, "GetNextDetailNumber", start, index));
        }

        [Fact]
        public void SyncCropSwap_MakesTheTargetTheSource()
        {
            var group = new SyncCropGroupVm { SourceSheetNumber = "A101", SourceViewName = "L1", SourceTag = "v1" };
            group.TargetViews.Add(group.CreateTargetViewVm("A102", "Plans", "L2", "v2"));

            // Swapping makes the target's sheet, view and tag the group's source, and the old
            // source "v1" becomes the only target.
            group.TargetViews[0].SwapCommand.Execute(null);

            Assert.Equal(("A102", "L2", "v2"), (group.SourceSheetNumber, group.SourceViewName, group.SourceTag));
            Assert.Equal(new object[] { "v1" }, group.TargetViews.Select(t => t.Tag));
        }
    }
}
