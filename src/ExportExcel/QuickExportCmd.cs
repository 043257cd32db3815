/*
 * Exports Revit schedules to Excel in one step. It takes the schedules selected in the project, or
 * every ordinary schedule once MlaDialogue returns true, wraps them as export items sorted in
 * natural number order, and asks for a save file or a folder. It then hands them to
 * ExportExcelRevitViewModel. The view model holds the shared state: the flags forced on here,
 * settings loaded by ReadJson, the chosen PathX, and the export itself. After a successful export,
 * Windows Explorer opens on the output folder, and also on the output path when OpenFile is set.
 */
using Autodesk.Revit.Attributes;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using LanvoRo.Localization;
using System.IO;
using LanvoRo.ThisApp;
using LanvoRo.LanvoRoConnect;
using LanvoRo.Others;
using LanvoRo.LanvoRoMessageBox;

namespace LanvoRo.ExportExcel;

[Transaction(TransactionMode.Manual)]
public class QuickExportCmd : IExternalCommand
{
    public Autodesk.Revit.UI.Result  Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        UIDocument uiDoc = uiApp.ActiveUIDocument;
        Document doc = uiDoc.Document;

        // Family documents are refused before any dialog or view model is created.
        if (doc.IsFamilyDocument)
        {
            MyMsgBox.Show(TranslationManager.Translate("Msg_FamilyDocError", "The plugin cannot run on family documents (.rfa)"),
                "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            return Autodesk.Revit.UI.Result.Cancelled;
        }

        ExportExcelRevitViewModel viewModel = new ExportExcelRevitViewModel(uiApp);
        try
        {
            //Selected schedules
            ICollection<ElementId> selectedIds = uiDoc.Selection.GetElementIds();
            // Only selected elements that are schedules are kept, so other selected elements are
            // ignored and an all-non-schedule selection counts as empty.
            List<ViewSchedule> schedules = selectedIds.Select(id => doc.GetElement(id)).Where(el => el is ViewSchedule).Cast<ViewSchedule>().ToList();

            //List those schedules that have been selected from those being exported
            List<ViewScheduleExtension> exportList = [];
            // With no schedule selected, MlaDialogue decides the outcome: true switches to every
            // schedule in the project, and anything else cancels the command.
            if (!schedules.Any())
            {
                MlaDialogue mla = new MlaDialogue();
                if (mla.ShowDialog() == true)
                {
                    // Templates and titleblock revision schedules are left out of the project-wide
                    // list.
                    schedules = [.. new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                        .Cast<ViewSchedule>().Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule)];
                    if (!schedules.Any())
                    {
                        MyMsgBox.Show("No schedules available!", string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                        return Autodesk.Revit.UI.Result.Failed;
                    }
                }
                else
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }

            // These defaults are set before ReadJson, so anything ReadJson assigns to the same
            // properties takes precedence.
            viewModel.OneFile = viewModel.SeparateSheet = viewModel.Summary = viewModel.OpenFile = true;

            //Json
            viewModel.ReadJson();
            // Falls back to a translated default sheet name when the loaded settings leave it
            // blank or whitespace.
            if (string.IsNullOrWhiteSpace(viewModel.SheetName)) viewModel.SheetName = TranslationManager.Translate("ExportExcel_AllSchedules", "All Schedules");

            foreach (ViewSchedule schedule in schedules)
            {
                exportList.Add(new ViewScheduleExtension(schedule));
            }
            // Each run of digits is padded to 10 characters for sorting, so "Sched 2" becomes
            // "Sched 0000000002" and sorts before "Sched 10" ("Sched 0000000010"), unlike a plain
            // string sort.
            exportList = exportList.OrderBy(ex => Regex.Replace(ex.Name, @"(\d+)", match => match.Value.PadLeft(10, '0'))).ToList();

            //Path - Multifile - OneFile
            if (viewModel.OneFile)
            {
                // The dialog proposes the document title, and its result is read back from the
                // static BrowseSavePath.SavePath rather than from the instance.
                bool isPathChosen = new BrowseSavePath().BrowseSaveFile(false, viewModel.Doc.Title);
                if (isPathChosen == false)
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
                viewModel.PathX = BrowseSavePath.SavePath;
            }
            //Path - Multifile - MultiFile
            else
            {
                // Folder mode reads its result from the static BrowseSavePath.FolderPath.
                bool isFolderChosen = new BrowseSavePath().BrowseFolder();
                if (isFolderChosen == false)
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
                viewModel.PathX = BrowseSavePath.FolderPath;
            }
            //Export
            bool isExported = viewModel.ExportSchedules(exportList);
            //Stop
            if (isExported == false)
            {
                return Autodesk.Revit.UI.Result.Failed;
            }

            //Open directory
            string exe = ProcessStartWindows.GetExplorerExe();
            // In MultiFile mode PathX is already a folder; otherwise it is a file path and its
            // directory is used. GetDirectoryName returns null for a root path, which the next
            // check turns into an empty string.
            string folderPath = viewModel.MultiFile ? viewModel.PathX : Path.GetDirectoryName(viewModel.PathX);
            if (folderPath == null)
            {
                folderPath = string.Empty;
            }
            Process.Start(exe, folderPath);

            if (viewModel.OpenFile == true)
            {
                // Passing the exported path itself to Explorer opens that output rather than its
                // folder.
                Process.Start(ProcessStartWindows.GetExplorerExe(), viewModel.PathX);
            }

            //Track
            _ = new PluginActivityService(uiApp, "Quick-Export-Excel");

        }
        catch (Exception ex)
        {
            // Any exception is shown in an error window, and execution then falls through to
            // return Succeeded.
            new ShowError(ex).Show();
        }
        return Autodesk.Revit.UI.Result.Succeeded;
    }
}
