/*
 * Window for ViewSelectorVm. It binds to the view model, gives it this window's Close as
 * CloseAction so OK ends the dialog, and sets the title and the OK and Cancel captions from
 * TranslationManager.
 */
using LanvoRo.Localization;
using System.Windows;

namespace LanvoRo.SheetManager.Dialogs.Common
{
    public partial class ViewSelectorWindow : Window
    {
        public ViewSelectorWindow(ViewSelectorVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            DataContext = vm;
            vm.CloseAction = () => Close();
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            this.Title = TranslationManager.Translate("SheetManager_SelectViewsTitle", "Select Views");
            BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }
    }
}
