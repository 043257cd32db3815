/*
 * A progress window whose two text lines start as a note about which data the import accepts, with
 * a cancel button that can be shown or hidden. Cancelling only records the request in
 * IsCancelRequested and disables the button. The code running the work must poll the flag and
 * close the window itself.
 */
using System.Windows;
using System.Windows.Controls;
using LanvoRo.Localization;

namespace LanvoRo.DynamicData.Dialogs
{
    /// <summary>
    /// Interaction logic for SubProcessBarWindow.xaml
    /// </summary>
    public partial class SubProcessBarWindow : Window
    {
        public bool IsCancelRequested { get; private set; } = false;

        public SubProcessBarWindow()
        {
            InitializeComponent();
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            MainProgressText.Text = TranslationManager.Translate("Import_Note", "Note:");
            SubProgressText.Text = TranslationManager.Translate("Import_ScheduleLinkWarning", "Only imports data that was exported with the 'Schedule Link' command");
        }

        /// <summary>
        /// Collapses the whole button panel as well as the button, so it takes no layout space when
        /// cancelling is not offered.
        /// </summary>
        public void EnableCancelButton(bool enableCancel)
        {
            ButtonPanel.Visibility = enableCancel ? Visibility.Visible : Visibility.Collapsed;
            BtnCancel.Visibility = enableCancel ? Visibility.Visible : Visibility.Collapsed;
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsCancelRequested = true;
            BtnCancel.Content = TranslationManager.Translate("General_Cancelling", "Cancelling....");
            // With the button disabled, the request can be made only once.
            BtnCancel.IsEnabled = false; // Khóa nút hủy
        }
    }
}
