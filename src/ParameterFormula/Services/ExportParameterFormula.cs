/*
 * Exports the parameters of one or more Revit families to an Excel workbook built with ClosedXML,
 * listing each parameter's type, group, scope, value and formula. All the work runs from the
 * constructor. It gathers family documents (the open family document itself, or documents opened
 * with EditFamily for the editable families behind the given or selected elements), settles the
 * output path, keeps only the parameters whose names occur in every gathered document, writes the
 * workbook, closes any documents it opened, and passes the path to the program from
 * ProcessStartWindows.GetExplorerExe. ExportParameters lays out and styles the sheets from the
 * ParameterExtension flags, using the formula tokenizer and the row-height estimators. _excelPath
 * is the state the constructor and ExportParameters share, so it must be set before
 * ExportParameters runs.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.Localization;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Others;
using LanvoRo.ParameterFormula.Helpers;
using LanvoRo.ThisApp;

namespace LanvoRo.ParameterFormula.Services
{
    /// <summary>
    /// Creating an instance performs the whole export; the object exposes nothing afterwards except
    /// the public helper methods.
    /// </summary>
    public class ExportParameterFormula
    {
        /// <summary>
        /// Target workbook path, taken from the caller's explicit path or from
        /// BrowseSavePath.SavePath after the save dialog; ExportParameters saves here.
        /// </summary>
        private string _excelPath = null;
        /// <summary>
        /// Written as the first cell (A1) of the hidden _Metadata sheet, ahead of the other header
        /// values.
        /// </summary>
        private const string LanvoRoFa = "LanvoRoFa";

        /// <summary>
        /// Gets the editable family and its FamilySymbol from any element.
        /// </summary>
        public static Family GetEditableFamilyAndSymbol(Document doc, Element element, out FamilySymbol familySymbol)
        {
            // The out value is cleared first so every return path, including the null-element one,
            // leaves it defined.
            familySymbol = null;
            if (element == null) return null;

            if (element is FamilyInstance fi)
            {
                familySymbol = fi.Symbol;
            }
            else if (element is FamilySymbol fs)
            {
                familySymbol = fs;
            }
            else
            {
                // Any other element is resolved through its type id; only types that are
                // FamilySymbols count, so an element whose type is not a family symbol leaves
                // familySymbol null and returns null.
                ElementId typeId = element.GetTypeId();
                if (typeId != ElementId.InvalidElementId)
                    familySymbol = doc.GetElement(typeId) as FamilySymbol;
            }

            // familySymbol can be set while null is returned: an instance of an in-place or
            // non-editable family yields its symbol but no family.
            if (familySymbol is FamilySymbol sym && sym.Family is Family fam && fam.IsEditable && !fam.IsInPlace)
            {
                return fam;
            }
            return null;
        }

        /// <summary>
        /// Runs the export immediately, and every exit path returns from here. In a family document
        /// the document itself is exported; in a project the families come from targetElements, or
        /// from the current selection when that list is null or empty. customExcelPath, when given,
        /// replaces the save dialog in both cases.
        /// </summary>
        public ExportParameterFormula(UIDocument uidoc, List<Element> targetElements = null, string customExcelPath = null)
        {
            Document doc = uidoc.Document;
            // The first entry of famDocs is treated as the primary document later (it supplies
            // parameter objects, family types and the shared parameter file).
            List<Document> famDocs = new List<Document>();
            List<FamilySymbol> familySymbols = new List<FamilySymbol>();
            List<ElementId> familySymbolIds = new List<ElementId>();
            bool canExport = false;

            if (!string.IsNullOrEmpty(customExcelPath) && doc.IsFamilyDocument)
            {
                // With an explicit path a family document is exported without the save dialog; a
                // project document takes its families from the elements below.
                famDocs.Add(doc);
                _excelPath = customExcelPath;
                canExport = true;
            }
            else if (doc.IsFamilyDocument)
            {
                famDocs.Add(doc);
                // BrowseSaveFile returns whether the user confirmed; the chosen path is not
                // returned here but read later from the static BrowseSavePath.SavePath.
                canExport = new BrowseSavePath().BrowseSaveFile(familyFile: false, fileName: $"{Path.GetFileNameWithoutExtension(doc.Title)}_data");
            }
            else
            {
                var elementsToExport = targetElements;
                // targetElements takes priority; the selection is used only when it is null or
                // empty, and ids that no longer resolve to an element are dropped.
                if (elementsToExport == null || !elementsToExport.Any())
                {
                    elementsToExport = uidoc.Selection.GetElementIds()
                        .Select(id => doc.GetElement(id))
                        .Where(el => el != null)
                        .ToList();
                }

                // Keyed by family name so several instances or types of one family lead to a
                // single EditFamily call; the first element seen decides which symbol is kept.
                var editableFamilies = new Dictionary<string, (Family Family, FamilySymbol Symbol)>();

                foreach (var el in elementsToExport)
                {
                    var editableFam = GetEditableFamilyAndSymbol(doc, el, out FamilySymbol symbol);
                    if (editableFam != null && symbol != null)
                    {
                        if (!editableFamilies.ContainsKey(editableFam.Name))
                        {
                            editableFamilies[editableFam.Name] = (editableFam, symbol);
                        }
                    }
                    else if (el is FamilyInstance fi)
                    {
                        var fs = fi.Symbol;
                        var fam = fs?.Family;
                        if (fam != null && (!fam.IsEditable || fam.IsInPlace))
                        {
                            MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_FamilyNotEditable", "Family \"{0}\" is not editable!"), fi.Name), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                        }
                    }
                }

                // EditFamily opens a separate family document for each editable family; these
                // documents are closed without saving on every later exit path.
                foreach (var fam in editableFamilies.Values)
                {
                    familySymbols.Add(fam.Symbol);
                    famDocs.Add(doc.EditFamily(fam.Family));
                }

                // No editable family was found, so no family document was opened and nothing needs
                // closing before returning.
                if (!famDocs.Any())
                {
                    MyMsgBox.Show(TranslationManager.Translate("Msg_SelectFamilyInstances", "Please select one or more valid family instances!"), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                // Documents with the same title are reduced to the first one; familySymbolIds
                // likewise keeps one symbol id per family name.
                famDocs = famDocs.DistinctBy(d => d.Title).ToList();
                familySymbolIds = familySymbols.DistinctBy(symbol => symbol.Family.Name).Select(symbol => symbol.Id).ToList();

                // An explicit path skips the dialog for project documents as well.
                if (!string.IsNullOrEmpty(customExcelPath))
                {
                    _excelPath = customExcelPath;
                    canExport = true;
                }
                else if (famDocs.Count == 1)
                {
                    // With one family the suggested file name is the family document title plus
                    // "_data", e.g. a document titled "Door" suggests "Door_data".
                    canExport = new BrowseSavePath().BrowseSaveFile(familyFile: false, fileName: $"{famDocs.First().Title}_data");
                }
                else
                {
                    // With several families the suggested name uses the project title instead,
                    // e.g. "Multi_fam_(Project1)_data".
                    canExport = new BrowseSavePath().BrowseSaveFile(familyFile: false, fileName: $"Multi_fam_({doc.Title})_data");
                }
            }

            // A cancelled save dialog stops everything before any family documents are read; the
            // documents already opened by EditFamily are closed unsaved.
            if (!canExport)
            {
                if (!doc.IsFamilyDocument) famDocs.ForEach(document => document.Close(false));
                return;
            }

            // Without an explicit path, the path the dialog stored in the static SavePath is used.
            if (string.IsNullOrEmpty(customExcelPath))
            {
                _excelPath = BrowseSavePath.SavePath;
            }
            // Only an existing file can be locked; when IsFileInUse reports it, the export stops
            // and any opened family documents are closed unsaved.
            if (File.Exists(_excelPath))
            {
                if (_excelPath.IsFileInUse())
                {
                    MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_ExcelInUse", "The Excel file {0} is in use! Please close it!"), _excelPath), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    if (!doc.IsFamilyDocument) famDocs.ForEach(document => document.Close(false));
                    return;
                }
            }

            // Parameters are collected across all documents before the workbook is built, so the
            // workbook lists only names every family shares.
            List<ParameterExtension> parameterExtensions = GetNewSameParameters(famDocs);
            ExportParameters(parameterExtensions, famDocs, familySymbolIds);

            // Only documents opened by EditFamily are closed; an open family document passed in by
            // the user stays open.
            if (!doc.IsFamilyDocument)
            {
                famDocs.ForEach(document => document.Close(false));
            }

            // ExportParameters reports a save failure itself and returns normally, so this line
            // runs whether or not the save succeeded.
            Process.Start(ProcessStartWindows.GetExplorerExe(), _excelPath);
        }

        /// <summary>
        /// Builds the workbook. The sheets are the main sheet, hidden _Metadata, hidden GroupList
        /// and hidden _ElementMapping, plus "Family Types" when the first document has types. The
        /// workbook is then saved to _excelPath. A save failure is shown to the user and not rethrown.
        /// </summary>
        private void ExportParameters(List<ParameterExtension> parameterExtensions, List<Document> famDocs, List<ElementId> symbolIds)
        {
            XLWorkbook workbook = new XLWorkbook();

            // Main sheet: seven columns of parameter data grouped under merged group-header rows,
            // followed by a legend.
            IXLWorksheet worksheet = workbook.Worksheets.Add("LanvoRo");
            worksheet.Style.Font.FontName = "Segoe UI";

            IXLWorksheet metadataWorksheet = workbook.Worksheets.Add("_Metadata");
            metadataWorksheet.Visibility = XLWorksheetVisibility.Hidden;

            // GroupList column A holds every parameter group name (the Group column dropdown); B1
            // and B2 hold the check and cross marks used as the two-item dropdown for scope and
            // two-state values.
            IXLWorksheet groupsWorksheet = workbook.Worksheets.Add("GroupList");
            var prGrList = ParameterGroupHelper.GetAllGroupNames();
            for (int i = 0; i < prGrList.Count; i++)
            {
                groupsWorksheet.Cell(i + 1, 1).Value = prGrList[i];
            }
            groupsWorksheet.Cell(1, 2).Value = "✔";
            groupsWorksheet.Cell(2, 2).Value = "✖";
            groupsWorksheet.Visibility = XLWorksheetVisibility.Hidden;

            // Element Mapping Sheet
            IXLWorksheet mapWorksheet = workbook.Worksheets.Add("_ElementMapping");
            mapWorksheet.Visibility = XLWorksheetVisibility.Hidden;
            // Maps a parameter name, case-insensitively, to its column pair on _ElementMapping and
            // its option count, so the value dropdowns below can point at the right range.
            var paramColMap = new Dictionary<string, (int StartCol, int OptionCount)>(StringComparer.OrdinalIgnoreCase);
            int currentMapCol = 1;
            foreach (var pr in parameterExtensions)
            {
                // Only ElementId parameters with at least one option get columns; a second
                // parameter with the same name, in any letter case, reuses the first pair.
                if (pr.IsElementIdParam && pr.ElementIdOptions != null && pr.ElementIdOptions.Count > 0)
                {
                    if (!paramColMap.ContainsKey(pr.ParameterName))
                    {
                        mapWorksheet.Cell(1, currentMapCol).Value = pr.ParameterName;
                        mapWorksheet.Cell(1, currentMapCol + 1).Value = "Id";

                        for (int i = 0; i < pr.ElementIdOptions.Count; i++)
                        {
                            var opt = pr.ElementIdOptions[i];
                            mapWorksheet.Cell(i + 2, currentMapCol).Value = opt.Name;
                            // The numeric id is written as text in the column next to the option
                            // name; row 1 holds the parameter name and "Id", and options start at
                            // row 2.
                            mapWorksheet.Cell(i + 2, currentMapCol + 1).Value = ElementMappingHelper.GetElementIdValue(opt.Id).ToString();
                        }

                        paramColMap[pr.ParameterName] = (currentMapCol, pr.ElementIdOptions.Count);
                        // Each parameter uses two columns, so the first gets A/B, the second C/D,
                        // and so on.
                        currentMapCol += 2;
                    }
                }
            }

            // Headers fill columns 1 to 7; later code relies on this count and on the fixed
            // positions 6 (Value) and 7 (Formula).
            List<string> prPartList = new List<string>
            {
                "Parameters",
                "Type",
                "Group",
                "-",
                "Instance",
                "Value",
                "Formula"
            };

            // _Metadata row 1 holds: the marker, "Formula Data", the parameter count, the column
            // count (7) and the document count, in columns A to E.
            List<string> prMetaData = new List<string>
            {
                LanvoRoFa,
                "Formula Data",
                parameterExtensions.Count.ToString(),
                prPartList.Count.ToString(),
                famDocs.Count().ToString()
            };
            // When any parameter is shared, the primary document's shared parameter file path is
            // recorded if that file exists, otherwise "missing"; with no shared parameters the
            // value stays empty.
            bool hasSharedParams = parameterExtensions.Any(p => p.IsShared);
            string sharedParamFile = "";
            if (hasSharedParams)
            {
                string filename = famDocs.FirstOrDefault()?.Application?.SharedParametersFilename;
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                    sharedParamFile = filename;
                else
                    sharedParamFile = "missing";
            }
            for (int i = 1; i <= prMetaData.Count; i++)
            {
                metadataWorksheet.Cell(1, i).Value = prMetaData[i - 1];
            }
            // The same value is written to both F1 and J1 of _Metadata.
            metadataWorksheet.Cell(1, 6).Value = sharedParamFile;
            metadataWorksheet.Cell(1, 10).Value = sharedParamFile;

            var primaryFamDoc = famDocs.FirstOrDefault();
            // The Family Types sheet and the formula links into it depend on the primary document
            // having at least one family type.
            bool hasFamilyTypes = primaryFamDoc != null && primaryFamDoc.FamilyManager.Types != null && primaryFamDoc.FamilyManager.Types.Size > 0;

            for (int i = 1; i <= prPartList.Count; i++)
            {
                var cell = worksheet.Cell(1, i);
                var prHeader = prPartList[i - 1];
                cell.Value = prHeader;
            }

            if (hasFamilyTypes)
            {
                // With family types, the Value header mirrors Family Types!B1, which holds the
                // name of the current type, and links to it.
                worksheet.Cell(1, 6).FormulaA1 = "='Family Types'!B1";
                worksheet.Cell(1, 6).CreateHyperlink().InternalAddress = "'Family Types'!B1";
            }
            else
            {
                worksheet.Cell(1, 6).Value = "Value";
            }

            var headerRange = worksheet.Range(worksheet.Cell(1, 1), worksheet.Cell(1, prPartList.Count));
            headerRange.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(30, 41, 59));
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            worksheet.Row(1).Height = 28;
            // Parameters are already sorted by group name first, and GroupBy keeps first-seen key
            // order and element order, so walking the groups visits parameters in list order. Null
            // and empty group names both sort as empty and share the "Other" group.
            var prGroupingList = parameterExtensions.GroupBy(p => string.IsNullOrEmpty(p.SeGroupItem) ? "Other" : p.SeGroupItem).ToList();

            // Collect distinct sorted param names for rich text formula highlighting
            var sortedParamNames = parameterExtensions.Select(p => p.ParameterName).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(n => n.Length).ToList();

            // globalDataIndex counts data rows only, not group header rows; the Value formulas
            // depend on that count.
            int currentRow = 2;
            int globalDataIndex = 0;
            foreach (var group in prGroupingList)
            {
                worksheet.Row(currentRow).Height = 24;
                // Each group gets a merged header row spanning A to G before its parameters.
                var groupHeaderRange = worksheet.Range(worksheet.Cell(currentRow, 1), worksheet.Cell(currentRow, prPartList.Count));
                groupHeaderRange.Merge();
                groupHeaderRange.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(224, 231, 255));
                groupHeaderRange.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(30, 27, 75));
                groupHeaderRange.Style.Font.Bold = true;
                groupHeaderRange.Style.Font.FontSize = 10;
                groupHeaderRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                groupHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                worksheet.Cell(currentRow, 1).Value = "■  " + group.Key;
                currentRow++;

                foreach (var pr in group)
                {
                    globalDataIndex++;

                    // Height comes from the longer of value and formula text; see
                    // CalculateRowHeight for the numbers.
                    double rowHeight = CalculateRowHeight(pr.PrValue, pr.PrFormula);
                    worksheet.Row(currentRow).Height = rowHeight;

                    // Every second data row (even index) gets a light tint; odd rows stay white
                    // and receive no fill here.
                    var rowBgColor = globalDataIndex % 2 == 0 ? System.Drawing.Color.FromArgb(248, 250, 252) : System.Drawing.Color.White;

                    for (int j = 1; j <= prPartList.Count; j++)
                    {
                        var cell = worksheet.Cell(currentRow, j);
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                        if (j <= 7 && rowBgColor != System.Drawing.Color.White)
                        {
                            cell.Style.Fill.BackgroundColor = XLColor.FromColor(rowBgColor);
                        }

                        string cellValue = null;
                        bool handled = false;

                        switch (j)
                        {
                            case 1: // Name
                                cellValue = pr.ParameterName;
                                // NewName picks the font colour the legend calls changeable (blue)
                                // or fixed (red).
                                cell.Style.Font.FontColor = pr.NewName
                                    ? XLColor.FromColor(System.Drawing.Color.FromArgb(37, 99, 235))   // Editable (Blue)
                                    : XLColor.FromColor(System.Drawing.Color.FromArgb(185, 28, 28));  // Non-Editable (Red)
                                break;

                            case 2: // Type
                                cellValue = pr.PrType;
                                cell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(185, 28, 28)); // Red
                                break;

                            case 3: // Group
                                cellValue = pr.SeGroupItem;
                                // Only parameters whose group can change get the blue font and the
                                // GroupList dropdown, and the dropdown only when group names
                                // exist.
                                if (pr.CanChangeGroup)
                                {
                                    cell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(37, 99, 235));
                                    if (prGrList.Count > 0)
                                        cell.CreateDataValidation().List(groupsWorksheet.Range(1, 1, prGrList.Count, 1));
                                }
                                else
                                {
                                    cell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(185, 28, 28));
                                }
                                break;

                            case 4: // Type Name
                                cellValue = pr.PrTypeName;
                                cell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(185, 28, 28)); // Red
                                break;

                            case 5: // Scope (Instance/Type)
                                cellValue = pr.PrInstance;
                                // A changeable scope gets the two-item dropdown from GroupList
                                // B1:B2.
                                if (pr.CanChangeScope)
                                {
                                    cell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(37, 99, 235));
                                    cell.CreateDataValidation().List(groupsWorksheet.Range(1, 2, 2, 2));
                                }
                                else
                                {
                                    cell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(185, 28, 28));
                                }
                                break;

                            case 6: // Value
                                // A value counts as editable when the type is not "-", there is no
                                // formula and the parameter is not read-only.
                                bool valueCanBeEdited = pr.PrType != "-" && string.IsNullOrEmpty(pr.PrFormula) && !pr.ReadOnly;

                                if (hasFamilyTypes && valueCanBeEdited)
                                {
                                    // The Family Types sheet has one row per parameter starting at
                                    // row 2 in list order, so data row n maps to row n+1; e.g. the
                                    // third parameter links to 'Family Types'!B4, the current
                                    // type's value.
                                    int dataRowIdx = globalDataIndex + 1;
                                    cell.FormulaA1 = $"='Family Types'!B{dataRowIdx}";
                                    cell.CreateHyperlink().InternalAddress = $"'Family Types'!B{dataRowIdx}";
                                    handled = true;
                                }
                                else
                                {
                                    cellValue = pr.PrValue;
                                }

                                if (valueCanBeEdited)
                                {
                                    // Any type name containing a slash, "Yes/No" included, gets
                                    // the check/cross dropdown; ElementId parameters with options
                                    // get a list of option names instead.
                                    if (!string.IsNullOrEmpty(pr.PrType) && (pr.PrType.Equals("Yes/No", StringComparison.OrdinalIgnoreCase) || pr.PrType.Contains("/")))
                                    {
                                        cell.CreateDataValidation().List(groupsWorksheet.Range(1, 2, 2, 2));
                                    }
                                    else if (pr.IsElementIdParam && paramColMap.TryGetValue(pr.ParameterName, out var colInfo))
                                    {
                                        // The list covers the option names under the parameter's
                                        // column, e.g. three options starting in column A give
                                        // A2:A4.
                                        cell.CreateDataValidation().List(mapWorksheet.Range(2, colInfo.StartCol, colInfo.OptionCount + 1, colInfo.StartCol));
                                    }
                                }

                                // The fill set here replaces the row tint: soft blue for editable
                                // values with data, soft rose otherwise.
                                bool hasData = pr.PrType != "-";
                                if (valueCanBeEdited)
                                {
                                    if (hasData)
                                        cell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(224, 242, 254)); // Soft Blue
                                    else
                                        cell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(254, 226, 226)); // Soft Rose
                                }
                                else
                                {
                                    cell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(254, 226, 226)); // Soft Rose (ReadOnly)
                                }
                                break;

                            case 7: // Formula
                                // A formula is written as rich text only when the tokenizer found
                                // at least one parameter name in it; otherwise it is plain text.
                                if (!string.IsNullOrEmpty(pr.PrFormula))
                                {
                                    var formulaTokens = TokenizeFormulaForRichText(pr.PrFormula, sortedParamNames);
                                    bool hasExtractedParams = formulaTokens.Any(t => t.IsParameter);
                                    if (hasExtractedParams)
                                    {
                                        var richText = cell.CreateRichText();
                                        foreach (var token in formulaTokens)
                                        {
                                            var rs = richText.AddText(token.Value);
                                            if (token.IsParameter)
                                            {
                                                rs.SetFontColor(XLColor.FromColor(System.Drawing.Color.FromArgb(22, 163, 74)));
                                                rs.SetBold(true);
                                            }
                                            else
                                            {
                                                rs.SetFontColor(XLColor.FromColor(System.Drawing.Color.FromArgb(30, 41, 59)));
                                            }
                                        }
                                        handled = true;
                                    }
                                    else
                                    {
                                        cellValue = pr.PrFormula;
                                    }
                                }
                                else
                                {
                                    cellValue = pr.PrFormula;
                                }

                                // The formula cell is soft blue only when NewFormula is set and
                                // the type is not "-".
                                if (pr.NewFormula && pr.PrType != "-")
                                    cell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(224, 242, 254)); // Soft Blue
                                else
                                    cell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(254, 226, 226)); // Soft Rose
                                break;
                        }

                        // Cells already filled by a formula link or rich text are left alone;
                        // every other column receives its plain string.
                        if (!handled)
                        {
                            cell.Value = cellValue;
                        }
                    }

                    currentRow++;
                }
            }

            // Columns are auto-fitted first, then Value and Formula are clamped to 25–50
            // characters wide and wrapped so long text grows rows rather than columns.
            worksheet.Columns().AdjustToContents();

            // Apply width constraints to Value/Formula columns (6 and 7)
            double minColumnWidth = 25;
            double maxColumnWidth = 50;

            foreach (int colNum in new[] { 6, 7 })
            {
                var col = worksheet.Column(colNum);
                if (col.Width > maxColumnWidth)
                {
                    col.Width = maxColumnWidth;
                }
                else if (col.Width < minColumnWidth)
                {
                    col.Width = minColumnWidth;
                }
                col.Style.Alignment.WrapText = true;
            }

            worksheet.SetExcelStyle();

            // Append Legend & Rules
            int legendRow = currentRow + 2;
            worksheet.Cell(legendRow, 1).Value = "LEGEND & RULES:";
            worksheet.Cell(legendRow, 1).Style.Font.Bold = true;
            worksheet.Cell(legendRow, 1).Style.Font.FontSize = 11;
            worksheet.Row(legendRow).Height = 22;

            var blueCell = worksheet.Cell(legendRow + 1, 1);
            blueCell.Value = "Blue Font";
            blueCell.Style.Font.Bold = true;
            blueCell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(37, 99, 235));
            worksheet.Cell(legendRow + 1, 2).Value = "Parameter name, Group, or Instance/Type binding can be changed.";
            worksheet.Row(legendRow + 1).Height = 20;

            var redCell = worksheet.Cell(legendRow + 2, 1);
            redCell.Value = "Red Font";
            redCell.Style.Font.Bold = true;
            redCell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(185, 28, 28));
            worksheet.Cell(legendRow + 2, 2).Value = "Parameter properties that cannot be changed.";
            worksheet.Row(legendRow + 2).Height = 20;

            var softBlueCell = worksheet.Cell(legendRow + 3, 1);
            softBlueCell.Value = "Soft Blue Background";
            softBlueCell.Style.Font.Bold = true;
            softBlueCell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(224, 242, 254));
            softBlueCell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(30, 41, 59));
            worksheet.Cell(legendRow + 3, 2).Value = "Parameter formula or value can be changed.";
            worksheet.Row(legendRow + 3).Height = 20;

            var softRoseCell = worksheet.Cell(legendRow + 4, 1);
            softRoseCell.Value = "Soft Rose Background";
            softRoseCell.Style.Font.Bold = true;
            softRoseCell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(254, 226, 226));
            softRoseCell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(30, 41, 59));
            worksheet.Cell(legendRow + 4, 2).Value = "Parameter formula or value cannot be changed.";
            worksheet.Row(legendRow + 4).Height = 20;

            var formulaNoteCell = worksheet.Cell(legendRow + 5, 1);
            formulaNoteCell.Value = "Formula Note:";
            formulaNoteCell.Style.Font.Bold = true;
            worksheet.Cell(legendRow + 5, 2).Value = "Formulas use standard Revit syntax (e.g., Length * 2). Parameter names in formula must match case-sensitively.";
            worksheet.Row(legendRow + 5).Height = 20;

            // The Family Types sheet is built from the primary document only, even when several
            // families are exported.
            if (primaryFamDoc != null && hasFamilyTypes)
            {
                var typesSheet = workbook.Worksheets.Add("Family Types");
                typesSheet.Style.Font.FontName = "Segoe UI";

                // Setup header
                var famManager = primaryFamDoc.FamilyManager;
                var currentType = famManager.CurrentType;
                var typesList = new List<FamilyType>();
                if (famManager.Types != null)
                {
                    foreach (FamilyType t in famManager.Types)
                        typesList.Add(t);
                }

                // The current type goes first so it lands in column B, which the main sheet links
                // to; the other types follow in FamilyManager order, skipping any that share its
                // name. Without a current type all types are kept in order.
                var orderedTypes = new List<FamilyType>();
                if (currentType != null)
                {
                    orderedTypes.Add(currentType);
                    foreach (var t in typesList)
                    {
                        if (t.Name != currentType.Name)
                            orderedTypes.Add(t);
                    }
                }
                else if (typesList.Count > 0)
                {
                    orderedTypes.AddRange(typesList);
                }

                var typeHeaderCell = typesSheet.Cell(1, 1);
                typeHeaderCell.Value = "Parameter";
                typeHeaderCell.Style.Font.Bold = true;
                typeHeaderCell.Style.Font.FontColor = XLColor.White;
                typeHeaderCell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(30, 41, 59));
                typeHeaderCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                typeHeaderCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                // Type names fill row 1 from column B; the first (current) type gets the darker
                // indigo header.
                for (int t = 0; t < orderedTypes.Count; t++)
                {
                    int typeCol = t + 2;
                    var typeCell = typesSheet.Cell(1, typeCol);
                    typeCell.Value = orderedTypes[t].Name;
                    typeCell.Style.Font.Bold = true;
                    typeCell.Style.Font.FontColor = XLColor.White;
                    if (t == 0)
                    {
                        typeCell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(30, 27, 75)); // Deep indigo for current
                    }
                    else
                    {
                        typeCell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(30, 41, 59));
                    }
                    typeCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    typeCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                }
                typesSheet.Row(1).Height = 28;

                // Setup rows per parameter
                int typesDataRow = 2;
                // Rows follow parameterExtensions order from row 2, which keeps each row aligned
                // with the main sheet's Value formulas.
                foreach (var pr in parameterExtensions)
                {
                    List<string> typeValuesList = new List<string> { pr.ParameterName };

                    var paramNameCell = typesSheet.Cell(typesDataRow, 1);
                    paramNameCell.Value = pr.ParameterName;
                    paramNameCell.Style.Font.Bold = true;
                    paramNameCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    if (pr.NewName)
                    {
                        paramNameCell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(37, 99, 235));
                    }
                    else
                    {
                        paramNameCell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(185, 28, 28));
                    }

                    bool hasFormula = !string.IsNullOrEmpty(pr.PrFormula);
                    // Unlike the main sheet, editability here ignores the "-" type and depends
                    // only on formula and read-only state.
                    bool isEditable = !hasFormula && !pr.ReadOnly;

                    for (int t = 0; t < orderedTypes.Count; t++)
                    {
                        int typeCol = t + 2;
                        var valCell = typesSheet.Cell(typesDataRow, typeCol);
                        valCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        string valStr = GetFamilyParamValueString(orderedTypes[t], pr.FaParameter, pr.PrType, primaryFamDoc);
                        valCell.Value = valStr;
                        typeValuesList.Add(valStr);

                        if (!isEditable)
                        {
                            valCell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(185, 28, 28)); // Red Font
                            valCell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(254, 226, 226)); // Soft Rose
                        }
                        else
                        {
                            valCell.Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(30, 41, 59));
                            valCell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(224, 242, 254)); // Soft Blue

                            if (!string.IsNullOrEmpty(pr.PrType) && (pr.PrType.Equals("Yes/No", StringComparison.OrdinalIgnoreCase) || pr.PrType.Contains("/")))
                            {
                                valCell.CreateDataValidation().List(groupsWorksheet.Range(1, 2, 2, 2));
                            }
                            else if (pr.IsElementIdParam && paramColMap.TryGetValue(pr.ParameterName, out var colInfo))
                            {
                                valCell.CreateDataValidation().List(mapWorksheet.Range(2, colInfo.StartCol, colInfo.OptionCount + 1, colInfo.StartCol));
                            }
                        }
                    }

                    // The row height considers the parameter name and the value of every type.
                    double typesRowHeight = CalculateRowHeightForList(typeValuesList);
                    typesSheet.Row(typesDataRow).Height = typesRowHeight;
                    typesDataRow++;
                }

                typesSheet.Columns().AdjustToContents();
                // Used columns are clamped to 22–50 characters wide; only the type value columns
                // from B onward wrap text.
                foreach (var col in typesSheet.ColumnsUsed())
                {
                    if (col.Width > 50)
                    {
                        col.Width = 50;
                    }
                    else if (col.Width < 22)
                    {
                        col.Width = 22;
                    }

                    if (col.ColumnNumber() >= 2)
                    {
                        col.Style.Alignment.WrapText = true;
                    }
                }
                typesSheet.SetExcelStyle();
            }

            workbook.AddLanvoroInfo();
            // Any save error, such as a locked or invalid path, is shown in a message box and
            // swallowed.
            try
            {
                workbook.SaveAs(_excelPath);
            }
            catch (Exception exception)
            {
                MyMsgBox.Show(exception.Message, "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Turns a family type's stored value for one parameter into display text, returning an
        /// empty string when the type, parameter or value is missing or any accessor throws.
        /// Accessors are tried in order, and each one that gives nothing passes on to the next: a
        /// two-state integer for slash types, the formatted value string, the raw string, the
        /// double, the integer, then the element id.
        /// </summary>
        internal static string GetFamilyParamValueString(FamilyType type, FamilyParameter faParam, string prType, Document doc = null)
        {
            if (type == null || faParam == null || !type.HasValue(faParam)) return string.Empty;
            try
            {
                string valueStr = null;

                // A type name with exactly one slash is read as an integer first: 1 becomes the
                // check mark, any other integer the cross, matching the GroupList dropdown items.
                if (!string.IsNullOrEmpty(prType) && prType.Contains("/"))
                {
                    var parts = prType.Split('/');
                    if (parts.Length == 2)
                    {
                        int? intVal = type.AsInteger(faParam);
                        if (intVal.HasValue)
                        {
                            valueStr = intVal.Value == 1 ? "✔" : "✖";
                        }
                    }
                }

                if (string.IsNullOrEmpty(valueStr))
                {
                    valueStr = type.AsValueString(faParam);
                }

                if (string.IsNullOrEmpty(valueStr))
                {
                    valueStr = type.AsString(faParam);
                }

                if (string.IsNullOrEmpty(valueStr))
                {
                    double? dblVal = type.AsDouble(faParam);
                    if (dblVal.HasValue) valueStr = dblVal.Value.ToString();
                }

                if (string.IsNullOrEmpty(valueStr))
                {
                    int? intVal = type.AsInteger(faParam);
                    if (intVal.HasValue) valueStr = intVal.Value.ToString();
                }

                if (string.IsNullOrEmpty(valueStr))
                {
                    // An invalid id is shown as "<None>"; a valid id shows the element name when a
                    // document is given and the element exists, and the id text otherwise.
                    ElementId eid = type.AsElementId(faParam);
                    if (eid != null)
                    {
                        if (eid == ElementId.InvalidElementId)
                        {
                            valueStr = "<None>";
                        }
                        else if (doc != null)
                        {
                            Element el = doc.GetElement(eid);
                            valueStr = el != null ? el.Name : eid.ToString();
                        }
                        else
                        {
                            valueStr = eid.ToString();
                        }
                    }
                }

                return valueStr ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns one ParameterExtension for each parameter name present in every document, sorted
        /// for display; an empty document list gives an empty list.
        /// </summary>
        public List<ParameterExtension> GetNewSameParameters(List<Document> famDocs)
        {
            List<List<FamilyParameter>> nestedPrList = new List<List<FamilyParameter>>();
            List<ParameterExtension> parameterExtensions = new List<ParameterExtension>();

            foreach (var d in famDocs)
            {
                List<FamilyParameter> currentFamPr = d.FamilyManager.GetParameters().ToList();
                nestedPrList.Add(currentFamPr);
            }

            // A parameter is kept only if its name occurs in all documents, and DistinctBy keeps
            // the first occurrence, which comes from the first document. E.g. documents with
            // {Width, Height} and {Width, Depth} give only Width, taken from the first document.
            List<FamilyParameter> familyParameters = nestedPrList
                .SelectMany(list => list)
                .Where(pr => nestedPrList.TrueForAll(list => list.Select(prc => prc.Definition.Name).Contains(pr.Definition.Name)))
                .DistinctBy(pr => pr.Definition.Name)
                .ToList();

            var primaryFamDoc = famDocs.FirstOrDefault();
            // Every extension is built against the primary document, which matches where the kept
            // parameters came from.
            familyParameters.ForEach(pr => parameterExtensions.Add(new ParameterExtension(pr, primaryFamDoc)));
            return SortPrExtensions(parameterExtensions);
        }

        /// <summary>
        /// Orders by group name (null treated as empty), then puts true before false for NewName,
        /// NewFormula, IsShared, BuiltIn and ReadOnly in that priority, and finally by parameter
        /// name.
        /// </summary>
        private static List<ParameterExtension> SortPrExtensions(List<ParameterExtension> prExtensions)
        {
            return new List<ParameterExtension>(prExtensions
                .OrderBy(ex => ex.SeGroupItem ?? string.Empty)
                .ThenByDescending(ex => ex.NewName)
                .ThenByDescending(ex => ex.NewFormula)
                .ThenByDescending(ex => ex.IsShared)
                .ThenByDescending(ex => ex.BuiltIn)
                .ThenByDescending(ex => ex.ReadOnly)
                .ThenBy(ex => ex.ParameterName)
                .ToList());
        }

        /// <summary>
        /// One run of a formula string: either a matched parameter name or the plain text between
        /// names.
        /// </summary>
        public class FormulaToken
        {
            public bool IsParameter { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Splits a formula into plain runs and parameter-name runs. Names match case-insensitively
        /// at word boundaries, and the text keeps the formula's own letter case. Quoted text is
        /// never searched. E.g. "Width * 2 + Width2" with names Width2 and Width gives Width
        /// (name), " * 2 + " (plain) and Width2 (name).
        /// </summary>
        private static List<FormulaToken> TokenizeFormulaForRichText(string formula, List<string> sortedParamNames)
        {
            var tokens = new List<FormulaToken>();
            if (string.IsNullOrEmpty(formula) || sortedParamNames == null || sortedParamNames.Count == 0)
            {
                if (!string.IsNullOrEmpty(formula))
                {
                    tokens.Add(new FormulaToken { IsParameter = false, Value = formula });
                }
                return tokens;
            }

            // start marks where the current plain run began; characters are not copied out until a
            // name is found or the scan ends.
            int i = 0;
            bool inQuotes = false;
            int start = 0;

            while (i < formula.Length)
            {
                // Inside quotes every character, up to and including the closing quote, stays part
                // of the plain run, so a name inside a string literal is never highlighted.
                if (inQuotes)
                {
                    if (formula[i] == '"') inQuotes = false;
                    i++;
                    continue;
                }

                if (formula[i] == '"')
                {
                    inQuotes = true;
                    i++;
                    continue;
                }

                string matchedParam = null;
                // The first name that matches with boundaries wins; since names are sorted longest
                // first, the longest possible match is taken.
                foreach (var name in sortedParamNames)
                {
                    if (i + name.Length <= formula.Length && formula.Substring(i, name.Length).Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        // A boundary is the string edge or any character that is not a letter,
                        // digit or underscore, so "Width" is not found inside "MaxWidth" or
                        // "Width_1".
                        bool boundaryBefore = (i == 0) || (!char.IsLetterOrDigit(formula[i - 1]) && formula[i - 1] != '_');
                        int end = i + name.Length;
                        bool boundaryAfter = (end == formula.Length) || (!char.IsLetterOrDigit(formula[end]) && formula[end] != '_');

                        if (boundaryBefore && boundaryAfter)
                        {
                            matchedParam = name;
                            break;
                        }
                    }
                }

                if (matchedParam != null)
                {
                    // Plain text collected before the match is emitted first so runs stay in
                    // formula order.
                    if (i > start)
                    {
                        tokens.Add(new FormulaToken { IsParameter = false, Value = formula.Substring(start, i - start) });
                    }
                    tokens.Add(new FormulaToken { IsParameter = true, Value = formula.Substring(i, matchedParam.Length) });
                    i += matchedParam.Length;
                    start = i;
                }
                else
                {
                    i++;
                }
            }

            if (i > start)
            {
                tokens.Add(new FormulaToken { IsParameter = false, Value = formula.Substring(start, i - start) });
            }

            // Adjacent plain runs are joined so each stretch of plain text becomes a single
            // rich-text run.
            var merged = new List<FormulaToken>();
            foreach (var t in tokens)
            {
                if (merged.Count > 0 && !merged.Last().IsParameter && !t.IsParameter)
                {
                    merged.Last().Value += t.Value;
                }
                else
                {
                    merged.Add(t);
                }
            }

            return merged;
        }

        /// <summary>
        /// Gives a row height from the longer of two texts: one line keeps baseHeight, and each
        /// extra line adds 15, capped at maxHeight. With the 45 default width a line holds 38
        /// characters, so an 80-character formula is 3 lines and gives 22 + 30 = 52; 5 lines would
        /// give 82, capped at 65.
        /// </summary>
        private static double CalculateRowHeight(string valStr, string formulaStr, double colWidth = 45, double baseHeight = 22, double maxHeight = 65)
        {
            int valueEstimatedLines = EstimateLineCount(valStr, colWidth);
            int formulaEstimatedLines = EstimateLineCount(formulaStr, colWidth);
            int maxEstimatedLines = Math.Max(valueEstimatedLines, formulaEstimatedLines);

            if (maxEstimatedLines <= 1)
            {
                return baseHeight;
            }

            double calculatedHeight = baseHeight + ((maxEstimatedLines - 1) * 15);
            return Math.Min(maxHeight, calculatedHeight);
        }

        /// <summary>
        /// Same height rule as CalculateRowHeight but over any number of strings; a null sequence
        /// gives baseHeight.
        /// </summary>
        private static double CalculateRowHeightForList(IEnumerable<string> values, double colWidth = 45, double baseHeight = 22, double maxHeight = 65)
        {
            int maxLines = 1;
            if (values != null)
            {
                foreach (var v in values)
                {
                    int lines = EstimateLineCount(v, colWidth);
                    if (lines > maxLines) maxLines = lines;
                }
            }

            if (maxLines <= 1)
            {
                return baseHeight;
            }

            double calculatedHeight = baseHeight + ((maxLines - 1) * 15);
            return Math.Min(maxHeight, calculatedHeight);
        }

        /// <summary>
        /// Counts wrapped lines: each hard line break starts a line, empty lines count as one, and
        /// the result is at least 1.
        /// </summary>
        private static int EstimateLineCount(string text, double colWidth)
        {
            if (string.IsNullOrEmpty(text)) return 1;

            string[] hardLines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            int totalLines = 0;
            // 45 × 0.85 = 38.25, truncated to 38 characters per line; narrow widths never go below
            // 15.
            int charsPerLine = Math.Max(15, (int)(colWidth * 0.85)); // Conservative average for Segoe UI / Arial

            foreach (var line in hardLines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    totalLines += 1;
                }
                else
                {
                    // Example: a 39-character line at 38 per line needs ceil(39 / 38) = 2 lines.
                    totalLines += (int)Math.Ceiling(line.Length / (double)charsPerLine);
                }
            }

            return Math.Max(1, totalLines);
        }

    }
}
