/*
 * Window for ItemSelectorVm. It binds to the view model, sets its CloseAction to this window's
 * Close so OK ends the dialog, and translates the two button captions.
 */
using LanvoRo.Localization;
using System.Windows;

namespace LanvoRo.SheetManager.Dialogs.Common
{
    public partial class ItemSelectorWindow : Window
    {
        public ItemSelectorWindow(ItemSelectorVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            DataContext = vm;

            // Wire up the close action
            vm.CloseAction = () => Close();
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }
    }
}
