/*
 * Exports a family's parameters through the ExportParameterFormula service, starting either from a
 * family document or from a project. In a project, the user picks a family instance, and
 * FamilyInstanceSelectionFilter limits the pick to editable families that are not in-place. The
 * family is opened for editing, a target folder is chosen, and the workbook path is built from the
 * family name with unsafe characters replaced. The edit copy is then closed, and a family file on
 * disk is opened and made active: either the family's own file or a new .rfa saved into the chosen
 * folder. The service then runs against that active document; in a family document it runs
 * directly with no workbook path.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using LanvoRo;
using LanvoRo.ParameterFormula.Services;
using LanvoRo.ThisApp;
using LanvoRo.SelectionHelper;
using System.IO;

namespace LanvoRo.ParameterFormula
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around the command, so any model change made on
    /// its behalf must start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExportParametersCmd : BaseCommand
    {
        protected override Result ExecuteCommand(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                // Starts as the active UI document and, in the project workflow, is replaced by
                // the UI document of the family file opened later, so the service receives the
                // document that is active when it runs.
                UIDocument uiDoc = uidoc;

                if (!doc.IsFamilyDocument)
                {
                    // --- Project Document Workflow: pick a family instance ---
                    string selectionPrompt = LanvoRo.Localization.TranslationManager.Translate("Msg_SelectFamilyInstanceToExport", "Select a family instance to export parameters");
                    ISelectionFilter familyFilter = new FamilyInstanceSelectionFilter();

                    Reference selectedReference = null;
                    try
                    {
                        // Blocks until the user picks one element; pressing Esc surfaces as
                        // OperationCanceledException, which becomes a plain cancel rather than an
                        // error.
                        selectedReference = uidoc.Selection.PickObjectWithPrompt(ObjectType.Element, familyFilter, selectionPrompt);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }

                    if (selectedReference == null)
                        return Result.Cancelled;

                    Element selectedElement = doc.GetElement(selectedReference.ElementId);
                    if (selectedElement == null) return Result.Cancelled;

                    FamilySymbol symbol;
                    // Resolves the family behind the picked element and returns its symbol through
                    // the out parameter; a null family means it cannot be edited, even though the
                    // pick filter already screened for editability.
                    Family family = Services.ExportParameterFormula.GetEditableFamilyAndSymbol(doc, selectedElement, out symbol);

                    if (family == null)
                    {
                        LanvoRoMessageBox.MyMsgBox.Show(LanvoRo.Localization.TranslationManager.Translate("Msg_FamilyNotEditable", "Selected family is not editable!"), "LanvoRo Notification!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                        return Result.Cancelled;
                    }

                    // EditFamily yields a separate family document that stays open until closed,
                    // so each return below this point first calls Close(false), discarding any
                    // edits to the copy.
                    Document familyDoc = doc.EditFamily(family);
                    if (familyDoc == null)
                    {
                        LanvoRoMessageBox.MyMsgBox.Show(LanvoRo.Localization.TranslationManager.Translate("Msg_CannotEditFamily", "Cannot edit the selected family!"), "LanvoRo Notification!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                        return Result.Cancelled;
                    }

                    // Show browse folder dialog
                    BrowseSavePath browseDialog = new BrowseSavePath();
                    // FolderPath is static, so a path left from an earlier browse counts only if
                    // the dialog also returned true.
                    if (!browseDialog.BrowseFolder() || string.IsNullOrEmpty(BrowseSavePath.FolderPath))
                    {
                        familyDoc.Close(false);
                        return Result.Cancelled;
                    }

                    string folderPath = BrowseSavePath.FolderPath;
                    // Splitting on every character not allowed in file names and rejoining with
                    // underscores replaces each such character; for example "Door:A/B" splits into
                    // Door, A and B and becomes "Door_A_B", giving the workbook name
                    // "Door_A_B_data.xlsx".
                    string safeFamilyName = string.Join("_", family.Name.Split(Path.GetInvalidFileNameChars()));
                    string excelFileName = safeFamilyName + "_data.xlsx";
                    string excelPath = Path.Combine(folderPath, excelFileName);

                    string originalFamilyPath = familyDoc.PathName;
                    // The edit copy carries a path only when the family came from a file that
                    // still exists; otherwise the family must first be written out before it can
                    // be opened as a document of its own.
                    bool isExistingFamily = !string.IsNullOrEmpty(originalFamilyPath) && File.Exists(originalFamilyPath);

                    if (isExistingFamily)
                    {
                        // Existing Family
                        if (File.Exists(excelPath))
                        {
                            string msg = string.Format(LanvoRo.Localization.TranslationManager.Translate("Msg_FileAlreadyExistsOverwrite", "File \"{0}\" already exists. Do you want to overwrite it?"), excelFileName);
                            var result = LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(msg, string.Empty, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                            if (result != System.Windows.MessageBoxResult.Yes)
                            {
                                familyDoc.Close(false);
                                return Result.Cancelled;
                            }
                        }

                        // The edit copy is discarded and the family's own file is opened instead,
                        // so the export reads the saved file rather than the in-memory copy.
                        familyDoc.Close(false);
                        uiDoc = uiapp.OpenAndActivateDocument(originalFamilyPath);
                    }
                    else
                    {
                        // Not Existing Family (e.g. In-Place Family) - Save to Folder
                        string rfaFileName = safeFamilyName + ".rfa";
                        // The .rfa goes next to the workbook with the same base name, and both
                        // files are confirmed for overwrite before anything is written, so
                        // answering No to either leaves the folder untouched.
                        string rfaPath = Path.Combine(folderPath, rfaFileName);

                        if (File.Exists(rfaPath))
                        {
                            string msg = string.Format(LanvoRo.Localization.TranslationManager.Translate("Msg_FileAlreadyExistsOverwrite", "File \"{0}\" already exists. Do you want to overwrite it?"), rfaFileName);
                            var result = LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(msg, string.Empty, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                            if (result != System.Windows.MessageBoxResult.Yes)
                            {
                                familyDoc.Close(false);
                                return Result.Cancelled;
                            }
                        }
                        if (File.Exists(excelPath))
                        {
                            string msg2 = string.Format(LanvoRo.Localization.TranslationManager.Translate("Msg_FileAlreadyExistsOverwrite", "File \"{0}\" already exists. Do you want to overwrite it?"), excelFileName);
                            var result2 = LanvoRo.LanvoRoMessageBox.MyMsgBox.Show(msg2, string.Empty, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                            if (result2 != System.Windows.MessageBoxResult.Yes)
                            {
                                familyDoc.Close(false);
                                return Result.Cancelled;
                            }
                        }

                        // Overwrite is forced here because the user has already confirmed any
                        // existing file.
                        // The edit copy is closed even when saving fails.
                        try
                        {
                            familyDoc.SaveAs(rfaPath, new SaveAsOptions { OverwriteExistingFile = true });
                        }
                        finally
                        {
                            familyDoc.Close(false);
                        }

                        // Opening the file just saved makes it the active document that the
                        // service works on.
                        uiDoc = uiapp.OpenAndActivateDocument(rfaPath);
                    }

                    // Run the service on the now-active RFA document
                    Services.ExportParameterFormula service = new Services.ExportParameterFormula(uiDoc, null, excelPath);
                }
                else
                {
                    // Already inside a family document, so no picking, opening or folder browsing
                    // happens and the workbook path is passed as null.
                    Services.ExportParameterFormula service = new Services.ExportParameterFormula(uiDoc, null, null);
                }

                // Success is reported once the service constructor returns; cancellations return
                // earlier and any exception falls to the handler below.
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Every unexpected exception, including ones from saving or opening files, is
                // reported under the "Export Parameters" label and the command returns Failed.
                LanvoRo.SendError.ExceptionCollector.ShowError(ex, "Export Parameters");
            }
            return Result.Failed;
        }
    }

    public class FamilyInstanceSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Accepts only family instances whose type and family both resolve and whose family is
        /// editable and not in-place; any other element is rejected during the pick.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            if (elem is FamilyInstance fi)
            {
                FamilySymbol symbol = fi.Symbol;
                if (symbol != null)
                {
                    Family family = symbol.Family;
                    if (family != null && family.IsEditable && !family.IsInPlace)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // No reference passes this check, so picking faces, edges or points through this
            // filter finds nothing.
            return false;
        }
    }
}
