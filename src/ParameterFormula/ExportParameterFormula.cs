/*
 * Exports the family parameters that every chosen family shares into an Excel workbook, one row
 * per parameter name. The constructor first gathers the families: either the open family document,
 * or the families of the selected instances opened with EditFamily. It then asks for a save path,
 * computes the shared parameters with GetNewSameParameters and writes them with ExportParameters.
 * Finally it closes any families it opened, without saving, and launches the file.
 * ExportParameterFormulaCmd is the Revit command that runs this and reports exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.IO;
using LanvoRo.LanvoRoConnect;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Structure;
using System.Diagnostics;
using LanvoRo.ThisApp;
using ClosedXML.Excel;
using System.Drawing;
using LanvoRo.DynamicData;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.Localization;
using LanvoRo.Others;
using static LanvoRo.LanvoRoMessageBox.MyMsgBox;

namespace LanvoRo.ParameterFormula
{
    public class ExportParameterFormula
    {
        /// <summary>
        /// Set from BrowseSavePath.SavePath only after the save dialog succeeds and the file is not
        /// in use; ExportParameters saves to it and the constructor then opens it.
        /// </summary>
        private string _excelPath;
        /// <summary>
        /// Written to the first cell of the hidden info row and used as the author of the legend
        /// comment.
        /// </summary>
        private const string LanvoRoFa = "LanvoRoFa";

        public ExportParameterFormula(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var famDocs = new List<Document>();
            var symbols = new List<FamilySymbol>();
            var symbolIds = new List<ElementId>();
            var success = false;
            // In a family document only that document is exported and symbolIds stays empty, so no
            // symbol ids are written to the sheet.
            if (doc.IsFamilyDocument)
            {
                famDocs.Add(doc);
                success = new BrowseSavePath().BrowseSaveFile(false, Path.GetFileNameWithoutExtension(doc.Title) + "_data");
            }
            else
            {

                // Selected elements that are not family instances fall through the switch and are
                // ignored.
                var elementIds = uidoc.Selection.GetElementIds();
                foreach (var elementId in elementIds)
                {
                    var element = doc.GetElement(elementId);
                    switch (element)
                    {
                        case FamilyInstance familyInstance:
                            {
                                var symbol = familyInstance.Symbol;
                                var family = symbol.Family;
                                // In-place or non-editable families cannot be opened with
                                // EditFamily, so they are reported and skipped while the rest of
                                // the selection is still processed.
                                if (!family.IsEditable || family.IsInPlace)
                                {
                                    Show(string.Format(TranslationManager.Translate("Msg_FamilyNotEditable", "Family \"{0}\" is not editable!"), familyInstance.Name),
                                        "LanvoRo Notification!");
                                    continue;
                                }
                                symbols.Add(symbol);
                                // Each document opened here has to be closed again; every exit
                                // below closes them with Close(false), discarding changes.
                                famDocs.Add(doc.EditFamily(family));
                                break;
                            }
                    }
                }
                if (!famDocs.Any())
                {
                    Show(TranslationManager.Translate("Msg_SelectFamilyInstances", "Please select one or more valid family instances!"),
                        "LanvoRo Notification!");
                    return;
                }
                // Selecting several instances of one family should yield one entry per family:
                // documents are reduced by title and symbols by family name, both keeping
                // first-occurrence order, because ExportParameters reads symbolIds at the same
                // index as famDocs.
                famDocs = famDocs.DistinctBy(doc => doc.Title).ToList();
                symbolIds = symbols.DistinctBy(symbol => symbol.Family.Name).Select(symbol => symbol.Id).ToList();
                // One family gives a default file name of its title plus "_data"; several give
                // "Multi_fam_(" plus the project title plus ")_data".
                if (famDocs.Count == 1)
                {
                    success = new BrowseSavePath().BrowseSaveFile(false, famDocs.First().Title + "_data");
                }
                else
                {
                    success = new BrowseSavePath().BrowseSaveFile(false, "Multi_fam_(" + doc.Title + ")_data");

                }
            }
            // A cancelled save dialog ends the export with nothing written; family documents opened
            // with EditFamily are closed unsaved.
            if (!success)
            {
                if (!doc.IsFamilyDocument) famDocs.ForEach(document => document.Close(false));
                return;
            }

            _excelPath = BrowseSavePath.SavePath;
            // Only an existing file can be held open by another program, so the in-use check runs
            // just for that case; a locked file aborts before any workbook is built.
            if (File.Exists(_excelPath))
                if (IsFileInUseCmd.IsFileInUse(_excelPath))
                {
                    Show(string.Format(TranslationManager.Translate("Msg_ExcelInUse", "The Excel file {0} is in use! Please close it!"), _excelPath),
                        "LanvoRo Notification!");
                    if (!doc.IsFamilyDocument) famDocs.ForEach(document => document.Close(false));
                    return;
                }

            // Only parameters whose names appear in every family are exported.
            var prExtensions = GetNewSameParameters(famDocs);
            ExportParameters(prExtensions, famDocs, symbolIds);

            if (!doc.IsFamilyDocument)
            {
                famDocs.ForEach(document => document.Close(false));
            }

            // Opens the saved path with the executable returned by GetExplorerExe.
            Process.Start(ProcessStartWindows.GetExplorerExe(), _excelPath);

        }
        /// <summary>
        /// Lays out the sheet as hidden row 1 info, row 2 headers, a blank row 3, one parameter per
        /// row from row 4, then one row per family after a gap row. It then adds a legend comment
        /// and saves to _excelPath.
        /// </summary>
        private void ExportParameters(List<ParameterExtension> parameterExtensions, List<Document> famDocs, List<ElementId> symbolIds)
        {
            var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("LanvoRo");
            var headerList = new List<string> { "Id", "Family" };
            var firstRowDataList = new List<string>
            {
                "Parameters","Type","Group","-","Instance","Formula","ParameterName","ParameterFormula"
            };
            // The hidden first row holds a marker, a sheet label, the parameter count, the column
            // count and the family count; for 12 parameters across 3 families it reads LanvoRoFa,
            // Formula Data, 12, 8, 3.
            var lanvoRoInfo = new List<string>
            {
                LanvoRoFa,
                "Formula Data",
                parameterExtensions.Count.ToString(),
                firstRowDataList.Count.ToString(),
                famDocs.Count().ToString()
            };
            for (var j = 1; j <= lanvoRoInfo.Count; j++)
            {
                var cell = ws.Cell(1, j);
                var value = lanvoRoInfo[j - 1];
                cell.Value = value;
            }

            for (var j = 1; j <= firstRowDataList.Count; j++)
            {
                var cell = ws.Cell(2, j);
                var value = firstRowDataList[j - 1];
                cell.Value = value;
            }
            for (var i = 1; i <= parameterExtensions.Count; i++)
            {
                for (var j = 1; j <= firstRowDataList.Count; j++)
                {
                    // Data starts at row 4, so parameter i lands on row i + 3 and row 3 stays
                    // blank.
                    var myCell = ws.Cell(i + 3, j);
                    var ext = parameterExtensions[i - 1];
                    string value = null;
                    switch (j)
                    {
                        // Colours follow the legend written below: the name is blue when NewName
                        // is true and red otherwise, while columns 2 to 5 are green.
                        case 1:
                            value = ext.ParameterName;
                            if (ext.NewName)
                            {
                                myCell.Style.Font.FontColor = XLColor.Blue;
                            }
                            else
                            {
                                myCell.Style.Font.FontColor = XLColor.Red;
                            }
                            break;
                        case 2:
                            value = ext.PrType;
                            myCell.Style.Font.FontColor = XLColor.Green;
                            break;
                        case 3:
                            value = ext.SeGroupItem;
                            myCell.Style.Font.FontColor = XLColor.Green;
                            break;
                        case 4:
                            value = ext.PrTypeName;
                            myCell.Style.Font.FontColor = XLColor.Green;
                            break;
                        case 5:
                            value = ext.PrInstance;
                            myCell.Style.Font.FontColor = XLColor.Green;
                            break;
                        case 6:
                            value = ext.PrFormula;
                            // Light blue fill when NewFormula is true, light salmon otherwise,
                            // matching the legend's light-red entry.
                            if (ext.NewFormula)
                            {
                                myCell.Style.Fill.BackgroundColor = XLColor.LightBlue;
                            }
                            else
                            {
                                myCell.Style.Fill.BackgroundColor = XLColor.LightSalmon;
                            }
                            break;
                        // Columns 7 and 8 repeat the name and formula in white font and are hidden
                        // at the end, so the sheet keeps a copy of the values as exported beside
                        // the visible columns 1 and 6.
                        case 7:
                            value = ext.ParameterName;
                            myCell.Style.Font.FontColor = XLColor.White;
                            break;
                        case 8:
                            value = ext.PrFormula;
                            myCell.Style.Font.FontColor = XLColor.White;
                            break;
                    }

                    myCell.Value = value;
                }

            }

            ws.Columns().AdjustToContents();
            ExcelStyle.SetExcelStyle(ws);
            var firstRow = 4;
            // With 12 parameters the data fills rows 4 to 15, firstFamRow is 16 and family k goes
            // on row 16 + k, leaving row 16 for the legend comment.
            var firstFamRow = parameterExtensions.Count + firstRow;
            var idColumn = 7;
            for (var k = 1; k <= famDocs.Count; k++)
            {
                for (var j = 1; j <= headerList.Count; j++)
                {
                    var cell = ws.Cell(firstFamRow + k, j);
                    var doc = famDocs[k - 1];
                    ElementId symbolId = null;
                    // symbolIds is empty for a family document; otherwise it is read at the same
                    // index k - 1 as famDocs.
                    if (symbolIds.Any())
                    {
                        symbolId = symbolIds[k - 1];
                    }
                    string value = null;
                    switch (j)
                    {
                        case 1:
                            value = doc.Title;
                            break;
                        // For the second header column the cell is redirected to hidden column 7,
                        // so the symbol id is stored out of sight on the family row while column 2
                        // stays empty; with no symbol id the column 2 cell receives null.
                        case 2:
                            if (symbolId != null)
                            {
                                cell = ws.Cell(firstFamRow + k, idColumn);
                                value = symbolId.ToString();
                                cell.Style.Font.FontColor = XLColor.White;
                            }
                            break;
                    }

                    cell.Value = value;
                }
            }

            // Row 1 with the info values, and columns 7 and 8 with the copies and ids, are hidden
            // rather than removed.
            ws.Row(1).Hide();
            ws.Column(idColumn).Hide();
            ws.Column(8).Hide();
            // The legend comment sits on the gap row between the parameter rows and the family
            // rows, in the last column ws.Columns() reports, and is made always visible.
            var comment = CreateCellComment(ws.Cell(firstFamRow, ws.Columns().Count()));
            comment.SetAuthor(LanvoRoFa);
            comment.AddSignature();
            comment.AddText(TranslationManager.Translate("Excel_CommentLegend",
                "Blue font: can change parameter name\nRed & Green font: can't change value\nLight blue background: can change formula\nLight red background: can't change formula"));
            comment.AddNewLine();
            comment.Visible = true;
            ws.Range(ws.Cell(2, 1), ws.Cell(2, ws.Columns().Count())).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.Orange);
            ws.Range(ws.Cell(2, 1), ws.Cell(2, ws.Columns().Count())).Style.Font.Bold = true;

            ExcelStyle.AddLanvoroInfo(workbook);
            // A failed save is reported in a message box instead of thrown, so the caller still
            // goes on to close the family documents.
            try
            {
                workbook.SaveAs(_excelPath);
            }
            catch (Exception e)
            {
                Show(e.Message, "LanvoRo Notification!");
            }
        }
        /// <summary>
        /// Gathers each family's parameters, keeps those whose Definition.Name occurs in every
        /// family's list, keeps one per name and wraps each in a ParameterExtension. Example:
        /// families with Width, Height and with Width, Depth yield only Width; with a single family
        /// every parameter is kept.
        /// </summary>
        public List<ParameterExtension> GetNewSameParameters(List<Document> famDocs)
        {
            var nestedPrList = new List<List<FamilyParameter>>();
            var parameterExtensions = new List<ParameterExtension>();
            foreach (var doc in famDocs)
            {
                var prList = doc.FamilyManager.GetParameters().ToList();
                nestedPrList.Add(prList);
            }

            var listPr = nestedPrList.SelectMany(list => list)
                ?.Where(pr => nestedPrList
                    .TrueForAll(list => list
                        .Select(prc => prc.Definition.Name)
                        .Contains(pr.Definition.Name)))
                ?.DistinctBy(pr => pr.Definition.Name)?.ToList();

            listPr.ForEach(pr => parameterExtensions.Add(new ParameterExtension(pr)));
            return SortPrExtensions(parameterExtensions);
        }

        /// <summary>
        /// Orders by NewName, then NewFormula, IsShared, BuiltIn and ReadOnly, each descending, so
        /// parameters whose NewName is true come first in the sheet.
        /// </summary>
        private static List<ParameterExtension> SortPrExtensions(List<ParameterExtension> prExtensions)
        {
            return new List<ParameterExtension>(prExtensions.OrderByDescending(ex => ex.NewName)
                    .ThenByDescending(ex => ex.NewFormula)
                    .ThenByDescending(ex => ex.IsShared)
                    .ThenByDescending(ex => ex.BuiltIn)
                    .ThenByDescending(ex => ex.ReadOnly)
                    .ToList());
        }
        internal static IXLComment CreateCellComment(IXLCell cell)
        {
            return cell.CreateComment();
        }

    }

    /// <summary>
    /// Revit command entry; any exception from the export is shown through ShowError rather than
    /// passed back to Revit.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExportParameterFormulaCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            var uidoc = uiApp.ActiveUIDocument;
            var doc = uidoc.Document;
            try
            {
                var expFormula = new ExportParameterFormula(uidoc);
            }
            catch (Exception e)
            {
                var errShow = new ShowError(e);
                errShow.Show();
            }

            // Activity is recorded under "ExportParameter" whether the export completed or threw.
            var plugin = new PluginActivityService(uiApp, "ExportParameter");

            // Result.Cancelled is returned on every path, including a completed export.
            return Result.Cancelled;
        }
    }
}
