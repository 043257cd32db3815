/*
 * Shows an import result as a summary and a details text, lets the user copy the details to the
 * clipboard, and closes on request. The caller passes both strings to the constructor, and the
 * window returns nothing to it.
 */
using LanvoRo.ParameterFormula.Config;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LanvoRo.ParameterFormula.Dialogs
{
    /// <summary>
    /// Interaction logic for ImportReportWindow.xaml
    /// </summary>
    public partial class ImportReportWindow : Window
    {
        public ImportReportWindow(string summary, string details)
        {
            InitializeComponent();
            this.Icon = AppConfig.Instance.IconWindow;
            TxtSummary.Text = summary;
            TxtDetails.Text = details;
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the details box is copied, not the summary. Clipboard failures are caught
                // and reported in a message box, so the window stays open.
                Clipboard.SetText(TxtDetails.Text);
                MessageBox.Show("Logs copied to clipboard!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to copy text: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
