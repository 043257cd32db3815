/*
 * Binds a window to an InputVm, hands the VM the window's Close so OkCommand can shut it, and sets
 * the button captions from translation keys.
 */
using System.Windows;
using LanvoRo.Localization;
using LanvoRo.SheetManager.Dialogs.Common;

namespace LanvoRo.SheetManager.Dialogs.Common
{
    public partial class InputWindow : Window
    {
        public InputWindow(InputVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            DataContext = vm;
            vm.CloseAction = Close;
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }
    }
}
