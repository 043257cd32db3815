/*
 * Wires a NewSheetVm to its window. The VM becomes the DataContext and receives the window's Close
 * as its CloseAction, and the title, field labels and buttons are filled from translation keys.
 */
using System.Windows;
using System.Windows.Controls;
using LanvoRo.Localization;

namespace LanvoRo.SheetManager.Dialogs.NewSheet
{
    public partial class NewSheetWindow : Window
    {
        public NewSheetWindow(NewSheetVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            DataContext = vm;
            vm.CloseAction = Close;
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            Title = TranslationManager.Translate("SheetManager_CreateNewSheetTitle", "Create New Sheet");
            // The three labels reuse the sheet manager's column captions and append a colon rather
            // than using separate keys.
            LblSheetNumber.Text = TranslationManager.Translate("SheetManager_ColSheetNumber", "Sheet Number") + ":";
            LblSheetName.Text = TranslationManager.Translate("SheetManager_ColSheetName", "Sheet Name") + ":";
            LblTitleblock.Text = TranslationManager.Translate("SheetManager_ColTitleblock", "Titleblock") + ":";
            BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }
    }
}
