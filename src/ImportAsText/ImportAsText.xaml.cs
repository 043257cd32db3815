/*
 * Shows a WPF dialog for choosing an Excel file and import options, and provides a Revit external
 * command that opens it modally inside a transaction group. The command builds the view model,
 * gives it to the dialog, and assimilates the group only when the dialog does not return false.
 * Otherwise the group is disposed unassimilated, which rolls it back. The dialog hands browsing,
 * importing and settings persistence to the view model: it reads saved settings on construction,
 * writes them on closing, and its OK handler deletes any temp file the import left behind.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using LanvoRo;
using LanvoRo.Localization;
using LanvoRo.LanvoRoConnect;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.WPF;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace LanvoRo.ImportAsText
{
    public partial class ImportAsText
    {
        private readonly ImportAsTextVm _viewModel;
        /// <summary>
        /// The settings group starts disabled and is enabled only after BrowseFileBtn gets a
        /// non-empty path. AutoArea is set to true before ReadJson is called.
        /// </summary>
        public ImportAsText(ImportAsTextVm viewModel)
        {
            this.InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            Icon = AppConfig.Instance.IconWindow;
            SetupLanguage();
            MainWindow.Title += " - VER: " + AppConfig.AssemVersion;
            GrpImportSettings.IsEnabled = false;
            PathBox.Text = string.Empty;
            viewModel.AutoArea = true;
            viewModel.ReadJson();
        }

        private void SetupLanguage()
        {
            this.Title = TranslationManager.Translate("ImportText_Title",       "Import Excel to Schedule");
            GrpFileSelection.Header = TranslationManager.Translate("ImportText_GrpFile","File Selection");
            TxtImportFile.Text      = TranslationManager.Translate("ImportText_ImportFile","Import file:");
            BtnBrowse.ToolTip       = TranslationManager.Translate("ImportText_BtnBrowseTip","Browse for Excel file");
            GrpImportSettings.Header = TranslationManager.Translate("ImportText_GrpSettings","Import Settings");
            RbAutoRange.Content     = TranslationManager.Translate("ImportText_AutoRange","Automatic range");
            RbPrintArea.Content     = TranslationManager.Translate("ImportText_PrintArea","Print area only");
            RbAllSheets.Content     = TranslationManager.Translate("RbAllSheets", "Import all worksheets");
            TxtExcelWorksheet.Text  = TranslationManager.Translate("ImportText_ExcelSheet","Excel worksheet:");
            TxtScheduleName.Text    = TranslationManager.Translate("ImportText_ScheduleName","Schedule name:");
            TxtNote.Text            = TranslationManager.Translate("ImportText_Note1","- Import text and images from Excel") + "\n" +
                                      TranslationManager.Translate("ImportText_Note2","- Store as Revit schedule header (not body rows)");
            BtnOk.Content           = TranslationManager.Translate("DynamicData_OK","OK");
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The waiting window is closed in the finally block, so it also closes on the early
            // validation return and when an exception is thrown.
            var wait = new WaitingWindow();
            wait.Show();
            try
            {
                // Only the text box is checked. It holds just the file name shown by
                // BrowseFileBtn, so any non-blank text passes this check.
                if (string.IsNullOrWhiteSpace(_viewModel.ScheduleName) || string.IsNullOrWhiteSpace(PathBox.Text))
                {
                    MyMsgBox.Show(TranslationManager.Translate("Msg_EmptyImportPath","The import file path or schedule name cannot be empty."),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                // The bool result becomes DialogResult. Setting DialogResult closes the modal
                // window, and a false value makes the command return Cancelled.
                var result = _viewModel.ImportExcel();
                if (!string.IsNullOrEmpty(_viewModel.TempFilePath))
                {
                    // The temp file is removed after both success and failure; the catch below
                    // removes it when ImportExcel throws.
                    File.Delete(_viewModel.TempFilePath);
                }

                if (!result)
                {
                    DialogResult = false;
                }
                else
                {
                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                // The window is closed without setting DialogResult. File.Exists is used here
                // because TempFilePath may be empty or the file may not have been created before
                // the throw.
                Close();
                if (File.Exists(_viewModel.TempFilePath))
                    File.Delete(_viewModel.TempFilePath);
                new ShowError(ex).Show();
            }
            finally
            {
                wait.Close();
            }
        }

        private void BrowseFileBtn(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from browsing is shown as a message, and the dialog stays open.
                _viewModel.BrowseExcelPath(out string iPath);
                if (!string.IsNullOrEmpty(iPath))
                {
                    PathBox.Text = Path.GetFileName(iPath);
                    GrpImportSettings.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MyMsgBox.Show(ex.Message, "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }
        private void Selector_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The handler acts only while the drop-down is open, so selection changes made from
            // code do not overwrite the schedule name. A sheet the user picks is copied as the
            // schedule name.
            if (!ImportWorkSheet.IsDropDownOpen) return;
            _viewModel.ScheduleName = _viewModel.SeSheet;
        }

        private void ImportAsText_OnClosing(object sender, CancelEventArgs e)
        {
            // Settings are written on every close, whether it comes from OK, the error path or the
            // user dismissing the window.
            _viewModel.WriteJson();
        }

        private void RbAllSheets_OnChecked(object sender, RoutedEventArgs e)
        {
            // In all-sheets mode, the single-sheet and schedule-name inputs have no use, so both
            // are disabled. Unchecking the option enables them again.
            ImportWorkSheet.IsEnabled = ScheduleNameBox.IsEnabled = false;
        }

        private void RbAllSheets_OnUnchecked(object sender, RoutedEventArgs e)
        {
            ImportWorkSheet.IsEnabled = ScheduleNameBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Manual mode is needed because the command starts its own TransactionGroup.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportExcelAsTextCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            var uiDoc = uiapp.ActiveUIDocument;
            var doc = uiDoc.Document;

            // Family documents are rejected before any transaction group is started.
            if (doc.IsFamilyDocument)
            {
                MyMsgBox.Show(TranslationManager.Translate("Msg_FamilyDocError", "The plugin cannot run on family documents (.rfa)"),
                    "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                return Result.Cancelled;
            }

            var hWndRevit = uiapp.MainWindowHandle;
            using (var transGroup = new TransactionGroup(doc))
            {
                transGroup.Start("Import Excel - MN");

                var viewModel = new ImportAsTextVm(uiapp);
                var form = new ImportAsText(viewModel);

                // Making the Revit main window the owner keeps the dialog on top of Revit.
                var helper = new WindowInteropHelper(form);
                helper.Owner = hWndRevit;

                bool? re = form.ShowDialog();
                // Only an explicit false cancels. A null result is not equal to false, so it falls
                // through to Assimilate.
                if (re == false)
                {
                    return Result.Cancelled;
                }
                transGroup.Assimilate();
            }

            // Activity is recorded only on the path that reaches Succeeded.
            _ = new PluginActivityService(uiapp, "ImportAsText");
            doc.Dispose();
            return Result.Succeeded;
        }
    }
}
