/*
 * Progress window with a cancellation flag. The caller pushes progress through UpdateProgress and
 * reads IsCancelled. Pressing Cancel only sets the flag, disables the button and changes the
 * status text; it neither closes the window nor stops any work itself.
 */
using LanvoRo.Localization;
using System;
using System.Windows;

namespace LanvoRo.SheetManager.Dialogs.Common
{
    public partial class LoadingWindow : Window
    {
        public bool IsCancelled { get; private set; }

        public LoadingWindow()
        {
            InitializeComponent();

            TxtTitle.Text = TranslationManager.Translate("SheetManager_Title", "Sheet Manager");
            TxtStatus.Text = TranslationManager.Translate("SheetManager_Loading", "Loading sheet information...");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }

        public void UpdateProgress(double value, string statusText)
        {
            ProgBar.Value = value;
            TxtStatus.Text = statusText;
            // The text treats value as a percentage rounded to a whole number, so 42.6 shows
            // "43%". Math.Round rounds halves to even, so 42.5 shows "42%".
            TxtPercent.Text = $"{(int)Math.Round(value)}%";
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button prevents repeated clicks. A later UpdateProgress call will
            // overwrite the "Cancelling..." status text.
            IsCancelled = true;
            BtnCancel.IsEnabled = false;
            TxtStatus.Text = TranslationManager.Translate("SheetManager_Cancelling", "Cancelling...");
        }
    }
}
