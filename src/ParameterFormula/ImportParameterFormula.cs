/*
 * Imports parameter renames and formulas from a workbook created by the parameter export. Sheet 1
 * carries a marker in A1 and the parameter, column and family counts in C1 to E1. Parameter rows
 * start at row 4, with the new name in column 1, type in 2, new formula in 6, current name in 7
 * and old formula in 8. In a project every listed family is opened for editing, renamed in one
 * transaction, given formulas in a second, then reloaded and closed; a family document is edited
 * in place. Columns 7 and 8 are then updated in the workbook, which is saved.
 */
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using LanvoRo.DynamicData;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Others;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanvoRo.Localization;
using LanvoRo.ThisApp;

namespace LanvoRo.ParameterFormula;

public class ImportParameterFormula
{
    /// <summary>
    /// Cell A1 must hold exactly this text, or the workbook is rejected.
    /// </summary>
    private const string LanvoRoFa = "LanvoRoFa";

    /// <summary>
    /// All work happens in the constructor. A false result means a message has already been shown
    /// and only "Load cancelled" follows, while thrown errors are reported with their message.
    /// </summary>
    public ImportParameterFormula(Document doc)
    {
        var excelPath = BrowseSavePath.BrowseExcelPath();
        // A cancelled dialog gives no path: nothing to import.
        if (string.IsNullOrEmpty(excelPath)) return;
        try
        {
            var complete = ImportParameterFormula_Load(doc, excelPath, out var loadFamilies);
            if (!complete)
            {
                MyMsgBox.Show(TranslationManager.Translate("Msg_LoadCancelled", "Load cancelled!"), "LanvoRo Notification!");
                return;
            }

            if (doc.IsFamilyDocument)
                MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_LoadSuccessDoc", "Load successfully:\n{0}"), doc.Title), "LanvoRo Notification!");
            else
                MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_LoadSuccessFamilies", "Load successfully:\n-{0}"), string.Join("\n-", loadFamilies.Select(family => family.Name))), "LanvoRo Notification!");
        }
        catch (Exception ex)
        {
            MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_LoadCancelledError", "Load cancelled!\n{0}"), ex.Message), "LanvoRo Notification!");
        }
    }

    /// <summary>
    /// Returns false for failures it has already explained to the user, throws for anything else,
    /// and returns true only after the workbook is saved. loadFamilies is filled only when a
    /// project document is used.
    /// </summary>
    private bool ImportParameterFormula_Load(Document doc, string excelPath, out List<Family> loadFamilies)
    {
        loadFamilies = [];
        var fileInfo = new FileInfo(excelPath);
        var fullPath = fileInfo.FullName;
        // A workbook locked by another program is refused before ClosedXML tries to open it.
        if (IsFileInUseCmd.IsFileInUse(fileInfo.FullName))
        {
            MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_CloseRunningExcel", "Please close the running Excel file:\n {0}"), Path.GetFileName(fileInfo.FullName)), "LanvoRo Notification!");
            return false;
        }

        using var wb = new XLWorkbook(fullPath);
        var ws = wb.Worksheet(1);
        var marker = ws.Cell(1, 1).Value.ToString();
        if (marker != LanvoRoFa)
        {
            MyMsgBox.Show(TranslationManager.Translate("Msg_ExportParametersOnly", "Only Excel files exported using the Export Parameters command can be imported!"), "LanvoRo Notification!");
            return false;
        }
        // These cells must hold plain integers; anything else makes int.Parse throw, and the
        // constructor reports that as a cancelled load.
        var parameterCount = int.Parse(ws.Cell(1, 3).Value.ToString());
        var columnCount = int.Parse(ws.Cell(1, 4).Value.ToString());
        var familyCount = int.Parse(ws.Cell(1, 5).Value.ToString());
        // Parameter i sits on row i + 3, so the first parameter is on row 4.
        const int parameterRowOffset = 3;
        const int firstParameterRow = 4;
        // Family rows follow the parameter block: with parameterCount = 5 they start at row 10, so
        // family i is on row 9 + i.
        var dataRow = parameterCount + firstParameterRow;
        // Family rows keep the symbol's element id in column 7 and the family title in column 1.
        const int colSymbolId = 7;
        const int colFa = 1;
        const int colType = 2;
        var failedRenameRows = new List<int>();
        var failedFormulaRows = new List<int>();
        List<Document> edDocs = [];
        // In a project each symbol id is resolved, and its family is opened for editing below. In
        // a family document the document itself is edited once its title matches the workbook.
        if (!doc.IsFamilyDocument)
        {
            var faSymbols = new List<FamilySymbol>();
            for (var i = 1; i <= familyCount; i++)
            {
                var familyTitle = ws.Cell(dataRow + 1, colFa).Value.ToString();
                var symbolIdText = ws.Cell(dataRow + i, colSymbolId).Value.ToString();
                // An empty symbol id cell stops the import before any family is opened.
                if (string.IsNullOrEmpty(symbolIdText))
                {
                    MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_ExcelWrongFamily", "The Excel file belong to family: {0}. Please check it again!"), familyTitle), "LanvoRo Notification!");
                    return false;
                }
                // The id is stored as a long, so long.Parse throws on non-numeric text and that
                // failure goes to the constructor's catch.
                var symbolId = new ElementId(long.Parse(symbolIdText));
                var symbol = doc.GetElement(symbolId) as FamilySymbol;
                faSymbols.Add(symbol);
            }

            // EditFamily opens a separate family document per symbol; each one is closed after its
            // reload below, or unsaved when an error stops the import.
            edDocs = faSymbols.Select(symbol => doc.EditFamily(symbol.Family)).ToList();
        }
        else
        {
            var familyTitle = ws.Cell(dataRow + 1, colFa).Value.ToString();

            // The comparison is exact and case-sensitive against the open document's title.
            if (!familyTitle.Equals(doc.Title))
            {
                MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_ExcelWrongFamily", "The Excel file belong to family: {0}. Please check it again!"), familyTitle), "LanvoRo Notification!");
                return false;
            }

            edDocs.Add(doc);
        }

        try
        {
            foreach (var edDoc in edDocs)
            {
                var familyManager = edDoc.FamilyManager;
                // Renames are committed in their own transaction before any formula is set, so the
                // formula pass finds parameters under their new names.
                using (var tx = new Transaction(edDoc))
                {
                    tx.Start("Add Loaded Pr");
                    for (var i = 1; i <= parameterCount; i++)
                    {
                        var newName = ws.Cell(i + parameterRowOffset, 1).Value.ToString();
                        // Column 7 holds the parameter's current name and column 1 the wanted one.
                        // Failed rows are kept in failedRenameRows so their old name is not
                        // overwritten in the workbook.
                        var currentName = ws.Cell(i + parameterRowOffset, 7).Value.ToString();
                        var fParameter = familyManager.get_Parameter(currentName);
                        // An empty new name counts as a failed rename, so the write-back leaves
                        // column 7 unchanged for this row.
                        if (string.IsNullOrEmpty(newName))
                        {
                            MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_ParamRenameEmpty", "Parameter {0} - new name is empty! The name is unchanged."), currentName), "LanvoRo Notification!");
                            failedRenameRows.Add(i);
                        }
                        else
                        {
                            // Rows whose names already match need no rename and are not failures,
                            // so column 7 is simply rewritten with the same name.
                            if (currentName != newName)
                                try
                                {
                                    familyManager.RenameParameter(fParameter, newName);
                                }
                                catch (Exception ex)
                                {
                                    MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_CannotRenameParam", "Cannot rename parameter: \n'{0}' because of: \n{1}"), currentName, ex.Message), "LanvoRo Notification!");
                                    failedRenameRows.Add(i);
                                }
                        }
                    }

                    tx.Commit();
                }
            }

            foreach (var edDoc in edDocs)
            {
                using var tx = new Transaction(edDoc, "set formula");
                var familyManager = edDoc.FamilyManager;
                tx.Start();
                //  Cancel Deleted Warning ==============================================================
                var fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new DeleteWarningSuper());
                tx.SetFailureHandlingOptions(fho);
                // Rows are processed only when their formula text differs from the exported one,
                // so unchanged rows are never touched.
                for (var i = 1; i <= parameterCount; i++)
                {
                    var row = i + parameterRowOffset;
                    var newName = ws.Cell(i + parameterRowOffset, 1).Value.ToString();
                    var oldFormula = ws.Cell(row, 8).Value.ToString();
                    var newFormula = ws.Cell(row, 6).Value.ToString();
                    // Looked up by the new name because the rename pass has already committed; a row
                    // whose rename failed or was skipped is found under its current name (column 7).
                    var fParameter = (failedRenameRows.Contains(i) ? familyManager.get_Parameter(ws.Cell(row, 7).Value.ToString()) : null) ?? familyManager.get_Parameter(newName);
                    // An emptied formula is removed by passing null, which turns the parameter
                    // back into a plain value.
                    if (string.IsNullOrEmpty(newFormula) && oldFormula != newFormula)
                        try
                        {
                            familyManager.SetFormula(fParameter, null);
                        }
                        catch (Exception ex)
                        {
                            MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_CannotSetFormula", "Cannot set formula because of: \n{0}"), ex.Message), "LanvoRo Notification!");
                            failedFormulaRows.Add(i);
                        }

                    if (!string.IsNullOrEmpty(newFormula) && oldFormula != newFormula)
                    {
                        // Only Text parameters are quoted, for example abc becomes "abc"; other
                        // types pass through as written.
                        switch (ws.Cell(row, colType).Value.ToString())
                        {
                            case "Text":
                                newFormula = AddQuotesIfNeeded(newFormula);
                                break;
                        }
                        try
                        {
                            familyManager.SetFormula(fParameter, newFormula);
                        }
                        catch (Exception ex)
                        {
                            MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_CannotSetFormulaLong", "Cannot set formula: \n'{0}' because of: \n{1}"), newFormula, ex.Message), "LanvoRo Notification!");
                            failedFormulaRows.Add(i);
                        }
                    }
                }

                // The commit happens before LoadFamily so the reload carries both the renames and
                // the formulas.
                tx.Commit();
                //  Load to ===========================
                if (!doc.IsFamilyDocument)
                {
                    // FamilyLoadOptions decides how an existing family is overwritten. The family
                    // document is then closed unsaved, because its changes now live in the
                    // project.
                    loadFamilies.Add(edDoc.LoadFamily(doc, new FamilyLoadOptions()));
                    edDoc.Close(false);
                }
            }
        }
        catch
        {
            // Family documents still open from EditFamily are closed unsaved before the error is shown.
            if (!doc.IsFamilyDocument) edDocs.Where(edDoc => edDoc.IsValidObject).ToList().ForEach(edDoc => edDoc.Close(false));
            // Rethrown after cleanup, so the workbook is never saved and no column is updated when
            // any document step fails.
            throw;
        }

        ////   WRITE PARAMETER TO EXCEL
        for (var i = 1; i <= parameterCount; i++)
            for (var j = 1; j <= columnCount; j++)
            {
                var recell = ws.Cell(i + parameterRowOffset, j);
                switch (j)
                {
                    case 7:
                        if (failedRenameRows.Contains(i)) continue;
                        recell.Value = ws.Cell(i + parameterRowOffset, 1).Value;
                        break;
                    case 8:
                        if (failedFormulaRows.Contains(i)) continue;
                        recell.Value = ws.Cell(i + parameterRowOffset, 6).Value;
                        break;
                }
            }

        // Saves over the file that was imported.
        wb.Save();
        return true;
    }

    /// <summary>
    /// Empty input becomes a pair of quotes. Other input is trimmed and wrapped unless it already
    /// starts and ends with a quote: " abc " becomes "abc", and "abc" comes back unchanged.
    /// </summary>
    public string AddQuotesIfNeeded(string input)
    {
        if (string.IsNullOrEmpty(input)) return "\"\"";

        input = input.Trim();

        if (input.StartsWith("\"") && input.EndsWith("\"")) return input;

        return "\"" + input + "\"";
    }
}
