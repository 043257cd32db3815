/*
 * Hosts the alignment preview with its view model as DataContext, and lets the view model close
 * the window through CloseAction, which the constructor sets to the window's Close method.
 * SetupLanguage fills in translated texts, using one key for both the title bar and the header,
 * and stores the source label in Resources under SourceLabel for key-based lookups.
 */
using LanvoRo;
using LanvoRo.Localization;
using System.Windows;
using System.Windows.Controls;

namespace LanvoRo.SheetManager.Dialogs.AlignViews
{
    public partial class AlignViewsPreviewWindow : Window
    {
        public AlignViewsPreviewWindow(AlignViewsPreviewVm vm)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            DataContext = vm;
            vm.CloseAction = Close;
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            Title = LanvoRo.Localization.TranslationManager.Translate("AlignViewsPreview_Title", "Auto Align Views Preview");
            TxtTitle.Text = LanvoRo.Localization.TranslationManager.Translate("AlignViewsPreview_Title", "Auto Align Views Preview");
            TxtSubtitle.Text = LanvoRo.Localization.TranslationManager.Translate("AlignViewsPreview_Subtitle", "Review the source and target sheets for each alignment group before running.");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
            BtnRun.Content = TranslationManager.Translate("AlignViewsPreview_BtnRun", "Align Views");
            Resources["SourceLabel"] = TranslationManager.Translate("AlignViewsPreview_Source", "Source:");
        }
    }
}
