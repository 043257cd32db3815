/*
 * Hosts a SheetGenVm. The browse button loads a chosen workbook into the VM, and OK runs the
 * import and closes the window only when it reports success. Closing the window by any route saves
 * the VM's settings, and captions and tooltips come from translation keys.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using LanvoRo.Localization;
using LanvoRo.SheetManager.Dialogs.SheetGen;

namespace LanvoRo.SheetManager.Dialogs.SheetGen
{
    public partial class SheetGenWindow : Window
    {
        private readonly SheetGenVm _vm;

        public SheetGenWindow(SheetGenVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            _vm = vm;
            DataContext = _vm;
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            Title = TranslationManager.Translate("SheetGen_Title", "Sheet Gen");
            GrpExcelFile.Header = TranslationManager.Translate("SheetGen_GrpExcelFile", "Excel File");
            LblFilePath.Text = TranslationManager.Translate("SheetGen_FilePath", "File Path:");
            LblWorksheet.Text = TranslationManager.Translate("SheetGen_Worksheet", "Worksheet:");
            
            GrpDataRules.Header = TranslationManager.Translate("SheetGen_GrpDataRules", "Data Rules");
            LblTitleRowIndex.Text = TranslationManager.Translate("SheetGen_TitleRowIndex", "Title Row Index:");
            LblTitleRowIndex.ToolTip = TranslationManager.Translate("SheetGen_TipTitleRowIndex", "Row index containing the headers (1-based).");
            
            LblSheetNumberHeader.Text = TranslationManager.Translate("SheetGen_SheetNumberHeader", "Sheet Number Header:");
            
            LblSheetNameHeader.Text = TranslationManager.Translate("SheetGen_SheetNameHeader", "Sheet Name Header:");
            
            LblTitleBlockHeader.Text = TranslationManager.Translate("SheetGen_TitleBlockHeader", "TitleBlock Header (Optional):");
            LblTitleBlockHeader.ToolTip = TranslationManager.Translate("SheetGen_TipTitleBlockHeader", "Optional. If empty or not found, a default TitleBlock is used.");
            
            BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The filter also offers all files; whatever is picked goes to LoadExcelInfo, which
            // reports files it cannot read.
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls|All Files (*.*)|*.*",
                Multiselect = false
            };

            // Cancelling leaves the VM's current file and worksheets as they are.
            if (openFileDialog.ShowDialog() == true)
            {
                _vm.LoadExcelInfo(openFileDialog.FileName);
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On false the window stays open so the user can correct the file, worksheet or
                // header settings; RunImport has already shown why.
                if (_vm.RunImport())
                {
                    // Setting DialogResult only works when the window was opened with ShowDialog;
                    // WPF throws otherwise, and the catch below would show that error.
                    DialogResult = true;
                    Close();
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Runs on every close, after a successful OK as well as on cancel, so edited settings
            // and the current file path persist either way.
            _vm.SaveSettings();
        }
    }
}
