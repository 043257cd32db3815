/*
 * Connects a SectionRenameVm to its window and localizes its text. Assigning Close to the VM's
 * CloseAction is what lets OkCommand end the dialog.
 */
using System.Windows;
using LanvoRo.Localization;
using LanvoRo.SheetManager.Dialogs.SectionRename;

namespace LanvoRo.SheetManager.Dialogs.SectionRename
{
    public partial class SectionRenameWindow : Window
    {
        public SectionRenameWindow(SectionRenameVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            DataContext = vm;
            // Must be in place before the user can press OK; if CloseAction stayed null, OK would
            // set DialogResult but the window would stay open.
            vm.CloseAction = Close;
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            Title = TranslationManager.Translate("SectionRename_Title", "Rename Section Views");
            LblSectionName.Text = TranslationManager.Translate("SectionRename_SectionName", "Section Name:");
            LblDetailNumber.Text = TranslationManager.Translate("SectionRename_DetailNumber", "Detail Number (start from):");
            BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }
    }
}
