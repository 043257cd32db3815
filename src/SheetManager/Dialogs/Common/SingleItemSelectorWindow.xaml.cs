/*
 * Window for SingleItemSelectorVm. It binds to the view model, gives it this window's Close as
 * CloseAction so OK closes the dialog, and sets the prompt and button texts from
 * TranslationManager.
 */
using LanvoRo.Localization;
using System.Windows;

namespace LanvoRo.SheetManager.Dialogs.Common
{
    public partial class SingleItemSelectorWindow : Window
    {
        public SingleItemSelectorWindow(SingleItemSelectorVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            DataContext = vm;
            vm.CloseAction = () => Close();
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            LblPrompt.Text = TranslationManager.Translate("SingleItemSelector_Prompt", "Select an item from the list below:");
            BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }
    }
}
