/*
 * Shows a WPF window with two tabs for moving the data of a Revit schedule to and from an Excel
 * file, and defines two Revit external commands. The window lists the project's schedules in a
 * natural order by name. Export writes the selected schedule to Excel inside a transaction group
 * that is rolled back, then opens the file's location in Explorer. Import reads an Excel file
 * inside a transaction group that is kept only when the import succeeds. Which tab is selected is
 * read from a JSON settings file at start and written back after each OK. DynamicDataExcelCmd
 * shows the window modally, while ExportImportDataCmd may save the project and then exports and
 * imports without the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LanvoRo.Localization;
using LanvoRo.DynamicData.Helpers;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Microsoft.Win32;
using LanvoRo.LanvoRoConnect;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Others;
using LanvoRo.ThisApp;
using LanvoRo.WPF;
using Newtonsoft.Json;

namespace LanvoRo.DynamicData
{
    /// <summary>
    ///     DynamicData.xaml 的交互逻辑
    /// </summary>
    public partial class DynamicData
    {
        /// <summary>
        /// Filled once in the constructor, filtered and sorted there; AllViewsExtension wraps these
        /// schedules in the same order.
        /// </summary>
        private readonly List<ViewSchedule> AllScheduleViews;
        private readonly Document Doc;

        /// <summary>
        /// Only CheckField adds to this list, and nothing clears it, so ids from repeated calls
        /// accumulate.
        /// </summary>
        private readonly List<ElementId> _parameterIdList = new List<ElementId>();

        private readonly List<string> elementIds = new List<string>();

        private readonly UIApplication uiApp;
        private FileInfo _dt;

        private string _fileName;

        private XLWorkbook _workbook = new XLWorkbook();

        private List<Element> elems;

        private int unDelRows;

        /// <summary>
        /// Holds what ReadJson deserialized, so WriteJson can keep the other settings; it stays
        /// null when reading failed.
        /// </summary>
        private DynamicDataSettings _settings;

        public ObservableCollection<ViewScheduleExtension> AllViewsExtension { get; set; } =
            new ObservableCollection<ViewScheduleExtension>();

        public DynamicData(UIApplication uiapp)
        {
            uiApp = uiapp;
            Doc = uiapp.ActiveUIDocument.Document;

            // Initialize XAML
            InitializeComponent();
            // The window binds to itself, so XAML bindings resolve against AllViewsExtension and
            // the other public properties.
            DataContext = this;
            Icon = AppConfig.Instance.IconWindow;

            // This must follow InitializeComponent, because it writes to named controls that XAML
            // creates.
            SetupLanguage();

            MainWindow.Title =
                MainWindow.Title + " - VER: " + AppConfig.AssemVersion;


            // Template schedules and titleblock revision schedules are left out of the list.
            AllScheduleViews = new FilteredElementCollector(Doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule).ToList();

            // This gives a natural sort: each run of digits is padded to ten characters, so "Level
            // 2" compares as "Level 0000000002" and comes before "Level 10" ("Level 0000000010").
            // Runs longer than ten digits are not padded.
            AllScheduleViews = AllScheduleViews.OrderBy(s =>
                Regex.Replace(s.Name, @"(\d+)",
                    match =>
                        match.Value.PadLeft(10, '0'))).ToList();

            foreach (var schedule in AllScheduleViews)
            {
                var extension = new ViewScheduleExtension(schedule);
                AllViewsExtension.Add(extension);
            }

            // This is the default name until a list click replaces it with the selected schedule's
            // name.
            _fileName = Doc.Title;

            // When the active view is a schedule, the first list entry with the same name is
            // preselected.
            if (Doc.ActiveView.ViewType == ViewType.Schedule)
                AllViewsExtension.FirstOrDefault(sch => sch.Name == Doc.ActiveView.Name)!.IsSelected = true;

            try
            {
                // Any failure here, such as a missing file or bad JSON, is swallowed; the tabs
                // then keep their XAML selection and _settings stays null.
                ReadJson();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void SetupLanguage()
        {
            Title = Localization.TranslationManager.Translate("DynamicData_Title", "MODIFY DATA IN EXCEL");
            TabItem1.Header = Localization.TranslationManager.Translate("DynamicData_TabExport", "Export Data");
            TabItem2.Header = Localization.TranslationManager.Translate("DynamicData_TabImport", "Import Data");
            TxtSchedulesHeader.Text = Localization.TranslationManager.Translate("DynamicData_Schedules", "Schedules");
            TxtImportFile.Text = Localization.TranslationManager.Translate("DynamicData_ImportFile", "Import File:");
            BtnOk.Content = Localization.TranslationManager.Translate("DynamicData_OK", "OK");
            BtnOk2.Content = Localization.TranslationManager.Translate("DynamicData_OK", "OK");
        }

        public string PathX { get; set; }

        #region Click Ok

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the first selected schedule is exported, even if more than one is marked.
                var selectedSched = AllViewsExtension.FirstOrDefault(v => v.IsSelected);
                if (selectedSched == null)
                {
                    MyMsgBox.Show(Localization.TranslationManager.Translate("Msg_SelectSchedule", "Please select at least 1 schedule!"),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                var isSave = new BrowseSavePath().BrowseSaveFile(false, selectedSched.Name);
                // A cancelled save dialog ends the export without writing any settings.
                if (!isSave) return;

                // The chosen path is read back from a static member of BrowseSavePath rather than
                // from the instance that showed the dialog.
                PathX = BrowseSavePath.SavePath;
                bool isExportSuccess;
                // Rolled back like Sync's export, so the schedule is left as it was.
                using (var tg = new TransactionGroup(Doc, "Export Schedule"))
                {
                    tg.Start();
                    // The result is captured before the rollback, so the rollback does not change
                    // it.
                    isExportSuccess = ExportSchedules();
                    tg.RollBack();
                }
                // The early returns above skip WriteJson; it runs only when this block completes
                // or an exception is caught.
                if (!isExportSuccess) return;

                // The path is wrapped in quotes so that a path with spaces reaches Explorer as one
                // argument.
                Process.Start(ProcessStartWindows.GetExplorerExe(), "\"" + PathX + "\"");
                // Setting DialogResult on the modal window closes it.
                DialogResult = false;
            }
            catch (Exception exception)
            {
                // The window closes before the error window is shown.
                Close();
                new ShowError(exception).Show();
            }

            WriteJson();
        }

        #endregion

        #region Click Ok2

        private void btnOk2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(PathBox.Text))
                {
                    MyMsgBox.Show(Localization.TranslationManager.Translate("Msg_SelectExcel", "Please select an Excel file!"),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                // The window is hidden while the import runs and is closed in the finally block on
                // every path.
                Hide();
                string folderPath = null;
                var isImportSuccessfully = false;

                using (var tg = new TransactionGroup(Doc, "Import Data From Excel"))
                {
                    tg.Start();

                    // The file is taken from PathBox, filled by the browse button or typed.
                    isImportSuccessfully = new ImportScheduleData().ImportExcel(Doc, PathBox.Text, ref folderPath);

                    if (isImportSuccessfully == false)
                    {
                        MyMsgBox.Show(Localization.TranslationManager.Translate("Msg_ImportError", "Unable to import data! The Excel file may be malformed!"),
                            "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);

                        // The rollback undoes any changes the failed import made; the return still
                        // runs the finally block.
                        tg.RollBack();
                        DialogResult = false;
                        return;
                    }

                    // Assimilate merges the import's transactions into one undo entry.
                    tg.Assimilate();
                }

                if (folderPath != null) File.Delete(folderPath);
            }
            catch (Exception exception)
            {
                new ShowError(exception).Show();
            }
            finally
            {
                // This runs after success, failure, the rollback return and caught exceptions
                // alike; an exception from WriteJson would escape the handler.
                WriteJson();

                Close();
            }
        }

        #endregion

        #region Path FileExcel

        /// <summary>
        /// A save dialog is set up to act as an open dialog: CheckFileExists allows only an
        /// existing file to be chosen, and OverwritePrompt is off, so no overwrite question is
        /// asked.
        /// </summary>
        private string BrowseExcelPath()
        {
            var saveExcelFile = new SaveFileDialog();
            var initialFolder = Path.GetTempPath() + "\\FQUL";
            saveExcelFile.InitialDirectory = Path.GetFullPath(initialFolder);
            saveExcelFile.Title = "Import Excel Files";
            saveExcelFile.CheckFileExists = true;
            saveExcelFile.CheckPathExists = true;
            saveExcelFile.OverwritePrompt = false;
            saveExcelFile.DefaultExt = "xlsx";
            saveExcelFile.Filter = @"Excel files (*.xlsx)|*.xlsx";
            saveExcelFile.FilterIndex = 1;
            saveExcelFile.RestoreDirectory = true;
            // On cancel the previous PathX is returned, which may be an earlier choice, an export
            // path, or null.
            if (saveExcelFile.ShowDialog().GetValueOrDefault())
                PathX = saveExcelFile.FileName;
            else
                return PathX;

            return PathX;
        }

        #endregion

        #region Browse File Excel

        private void BrowseFileBtn(object sender, RoutedEventArgs e)
        {
            var path = BrowseExcelPath();
            // The text box is left unchanged only while PathX is still null.
            if (path != null) PathBox.Text = path;
        }

        #endregion

        #region Export Schedule

        /// <summary>
        /// The material takeoff exporter is used for material takeoff schedules and the general
        /// exporter for all others. It relies on btnOk_Click having already checked that a schedule
        /// is selected.
        /// </summary>
        private bool ExportSchedules()
        {
            var selectedSched = AllViewsExtension.FirstOrDefault(v => v.IsSelected);
            var schedule = selectedSched.View;
            if (schedule.Definition.IsMaterialTakeoff)
            {
                var isExportSuccess = new ExportScheduleDataCmd().ExportMaterialTakeOffSchedules(Doc, schedule, PathX);
                if (isExportSuccess == false) return false;
            }
            else
            {
                var isExportSuccess = new ExportScheduleDataCmd().ExportScheduleData(Doc, schedule, PathX);
                if (isExportSuccess == false) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the fields that are not hidden, in definition order, and records each one's
        /// parameter id in _parameterIdList.
        /// </summary>
        private List<ScheduleField> CheckField(ViewSchedule viewSchedule)
        {
            var listField = new List<ScheduleField>();
            var fieldcount = viewSchedule.Definition.GetFieldCount();
            for (var i = 0; i < fieldcount; i++)
            {
                var field = viewSchedule.Definition.GetField(i);
                if (field.IsHidden)
                {
                }
                else
                {
                    _parameterIdList.Add(field.ParameterId);
                    listField.Add(field);
                }
            }

            return listField;
        }

        #endregion

        /// <summary>
        /// Keeps _fileName in step with the first selected schedule after each click; with nothing
        /// selected the name stays as it was.
        /// </summary>
        private void MyListView_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedSched = AllViewsExtension.FirstOrDefault(v => v.IsSelected);
            if (selectedSched != null) _fileName = selectedSched.Name;
        }

        /// <summary>
        /// Only the selection state of the two tabs changes; the rest of the settings read at start
        /// (Sync's path) is written back as it was.
        /// </summary>
        private void WriteJson()
        {
            // If ReadJson failed, a default settings object is used.
            var tabCheck = _settings ?? new DynamicDataSettings();

            tabCheck.TabCheck1 = TabItem1.IsSelected;
            tabCheck.TabCheck2 = TabItem2.IsSelected;

            var settings = JsonConvert.SerializeObject(tabCheck, Formatting.Indented);
            // The settings file is overwritten as a whole.
            File.WriteAllText(AppConfig.Instance.Paths.DynamicDataSettingsPath, settings);
        }

        /// <summary>
        /// Throws if the file is missing or the JSON does not deserialize; the constructor catches
        /// this.
        /// </summary>
        private void ReadJson()
        {
            var json = File.ReadAllText(AppConfig.Instance.Paths.DynamicDataSettingsPath);
            var tabCheck = _settings = JsonConvert.DeserializeObject<DynamicDataSettings>(json);


            TabItem1.IsSelected = tabCheck.TabCheck1;
            TabItem2.IsSelected = tabCheck.TabCheck2;
        }
    }

    #region Dynamic Data

    /*-----------------------------------
     
                 Dynamic Data

         -----------------------------------*/

    #region Dynamic Data Excel

    /// <summary>
    ///     Dynamic Data Excel
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DynamicDataExcelCmd : IExternalCommand
    {
        /// <summary>
        /// Refuses family documents. Otherwise it shows the window modally, owned by Revit's main
        /// window so that it stays in front of it, and reports Succeeded however the dialog ended.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uIApp = commandData.Application;
            var ui = uIApp.ActiveUIDocument;
            var doc = ui.Document;

            if (doc.IsFamilyDocument)
            {
                MyMsgBox.Show(Localization.TranslationManager.Translate("Msg_FamilyDocError", "The plugin cannot run on family documents (.rfa)"),
                    "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);

                return Result.Cancelled;
            }

            var mainWindowHandle = uIApp.MainWindowHandle;
            using (var tg = new TransactionGroup(doc))
            {
                var dlg = new DynamicData(uIApp);
                new WindowInteropHelper(dlg).Owner = mainWindowHandle;
                dlg.ShowDialog();

                // Activity is recorded only after the modal dialog has closed.
                new PluginActivityService(uIApp, "DynamicData-Box");

                doc.Dispose();
            }

            return Result.Succeeded;
        }
    }

    #endregion

    #endregion

    #region Export Import Data

    /*-----------------------------------
     
                 Export Import Data

         -----------------------------------*/

    #region Export Import DataCmd

    [Transaction(TransactionMode.Manual)]
    public class ExportImportDataCmd : IExternalCommand
    {
        /// <summary>
        /// When the project has unsaved changes, the command stops for read-only or never-saved
        /// projects and otherwise asks whether to save. It then exports, and the import runs only
        /// after a successful export. An unmodified project goes straight to the export.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uIApp = commandData.Application;
            var ui = uIApp.ActiveUIDocument;
            var doc = ui.Document;

            if (doc.IsFamilyDocument)
            {
                MyMsgBox.Show(Localization.TranslationManager.Translate("Msg_FamilyDocError", "The plugin cannot run on family documents (.rfa)"),
                    "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);

                return Result.Cancelled;
            }

            var isExportSuccess = false;
            if (doc.IsModified)
            {
                if (doc.IsReadOnly || doc.IsReadOnlyFile)
                {
                    MyMsgBox.Show(Localization.TranslationManager.Translate("Msg_ReadOnlyError", "The project is read-only file! The command has stopped!"),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    return Result.Cancelled;
                }

                if (string.IsNullOrWhiteSpace(doc.PathName))
                {
                    MyMsgBox.Show(Localization.TranslationManager.Translate("Msg_SaveProjectFirst", "To avoid losing project data, please save your project first!"),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    return Result.Cancelled;
                }

                var myDialog = MyMsgBox.Show(
                    Localization.TranslationManager.Translate("Msg_AskSaveProject", "To avoid losing project data, do you want to save the project?"),
                    string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (myDialog == MessageBoxResult.Yes)
                {
                    var w = new WaitingWindow();
                    w.Show();
                    w.GuideText.Text = Localization.TranslationManager.Translate("Msg_SavingProject", "Saving the project...");
                    // The waiting window closes even if Save throws.
                    try { doc.Save(); }
                    finally { w.Close(); }
                }
            }

            // This overload takes the whole UIApplication rather than a document, schedule and
            // path.
            isExportSuccess = new ExportScheduleDataCmd().ExportScheduleData(uIApp);

            if (isExportSuccess)
            {
                // The object is created only for what its constructor does; the instance is not
                // kept.
                new ImportScheduleData(uIApp, isExportSuccess);
            }

            // Activity is recorded whether or not the export succeeded.
            new PluginActivityService(uIApp, "DynamicData-Sync");
            doc.Dispose();

            return Result.Succeeded;
        }
    }

    #endregion

    #endregion
}
