/*
 * Hosts the sync crop preview for a given view model: binds it as the data context, hands the
 * model its close action so the Sync command can end the dialog, and fills the title, subtitle,
 * buttons and source label with translated text.
 */
using LanvoRo.Localization;
using System.Windows;

namespace LanvoRo.SheetManager.Dialogs.SyncCrop
{
    public partial class SyncCropPreviewWindow : Window
    {
        public SyncCropPreviewWindow(SyncCropPreviewVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            DataContext = vm;
            // The view model closes this window through CloseAction.
            vm.CloseAction = Close;
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            Title = TranslationManager.Translate("SyncCropPreview_Title", "Sync Crop Region Preview");
            TxtTitle.Text = TranslationManager.Translate("SyncCropPreview_Title", "Sync Crop Region Preview");
            TxtSubtitle.Text = TranslationManager.Translate("SyncCropPreview_Subtitle", "Review the source and target views of each view type before running.");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
            BtnRun.Content = TranslationManager.Translate("SyncCropPreview_BtnRun", "Sync Crop Region");
            // Kept in the window's resources under a key, so templated markup can find it by
            // resource lookup.
            Resources["SourceLabel"] = TranslationManager.Translate("SyncCropPreview_Source", "Source:");
        }
    }
}
