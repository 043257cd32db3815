/*
 * Window for the auto-rename options. It binds to the given view model, gives that model its own
 * Close as CloseAction so OK can end the dialog, and fills the title, rule texts, option labels
 * and buttons from TranslationManager.
 */
using LanvoRo.Localization;
using System.Windows;

namespace LanvoRo.SheetManager.Dialogs.AutoRename
{
    public partial class AutoRenameOptionsWindow : Window
    {
        public AutoRenameOptionsWindow(AutoRenameOptionsVm vm)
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
            Title = TranslationManager.Translate("AutoRename_Title", "Auto Rename Sheets Options");
            TxtRuleHeader.Text = TranslationManager.Translate("AutoRename_RuleHeader", "Auto Rename Rules:");
            TxtRuleDetails.Text = TranslationManager.Translate("AutoRename_RuleDetails", "Sheet names will be updated based on views, legends, or schedules placed on each sheet. Choose how multiple placed views are handled below.");

            RbOption1.Content = TranslationManager.Translate("AutoRename_Option1", "Combine view names with separator");
            LblSeparator.Text = TranslationManager.Translate("AutoRename_Separator", "Separator:");

            RbOption2.Content = TranslationManager.Translate("AutoRename_Option2", "Only get 1 view name by priority");
            // This text only describes the priority order; the window itself applies no ordering.
            TxtPriorityInfo.Text = TranslationManager.Translate("AutoRename_PriorityInfo", "(Priority: Plan views → Other views → Legends → Schedules)");

            // The captions reuse the DynamicData_OK and General_Cancel keys that the other dialogs
            // also use.
            BtnOk.Content = TranslationManager.Translate("DynamicData_OK", "OK");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }
    }
}
