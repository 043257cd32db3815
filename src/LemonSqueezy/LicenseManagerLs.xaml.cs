using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Localization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace LanvoRo.LemonSqueezy
{
    /// <summary>
    /// Licence key entry: activates the key against the licence API and keeps its answer.
    /// </summary>
    public partial class LicenseManagerLs : Window
    {
        public LicenseManagerLs()
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            Title = TranslationManager.Translate("Title_LicenseManager", "LanvoRo Pass");
            TxtKeyLabel.Text = TranslationManager.Translate("Txt_LicenseKey", "License key:");
            BtnActivate.Content = TranslationManager.Translate("Btn_Activate", "Activate");
            BtnClose.Content = TranslationManager.Translate("Btn_Close", "Close");
            // Reflects the local licence file as it is when the window opens; a later activation
            // does not refresh it.
            TxtStatus.Text = CheckLocalLicense.CheckLicenseAndLogin()
                ? TranslationManager.Translate("Txt_LicenseActive", "This computer has an active LanvoRo Pass.")
                : TranslationManager.Translate("Txt_LicenseNone", "Enter your license key to activate LanvoRo Pass on this computer.");
        }

        /// <summary>
        /// async void event handler: every exception is caught below so none escapes to the
        /// dispatcher.
        /// </summary>
        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtLicenseKey.Text.Trim();
            // A blank or whitespace-only key is ignored without a message.
            if (string.IsNullOrEmpty(key)) return;

            // Disabled while awaiting so a second click cannot send a second request; the finally
            // block enables it again on every path, including the one that closes the window.
            BtnActivate.IsEnabled = false;
            try
            {
                LsActivateResponse result = await LicenseActivation.ActivateAsync(key, Environment.MachineName);
                if (result != null && result.Activated)
                {
                    MyMsgBox.Show(TranslationManager.Translate("Msg_LicenseActivated", "LanvoRo Pass activated. Please restart Revit."),
                        "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }
                // A null answer also lands here, and then the message shows no reason.
                MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_LicenseActivateFailed", "Activation failed: {0}"), result?.Error),
                    "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MyMsgBox.Show(string.Format(TranslationManager.Translate("Msg_LicenseActivateFailed", "Activation failed: {0}"), ex.Message),
                    "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnActivate.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// The activation request; the answer is saved only when the key is activated.
    /// </summary>
    public static class LicenseActivation
    {
        /// <summary>
        /// A new HttpClient is made and disposed on each call.
        /// </summary>
        public static async Task<LsActivateResponse> ActivateAsync(string licenseKey, string instanceName)
        {
            using (HttpClient client = new HttpClient())
            {
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "license_key", licenseKey },
                    { "instance_name", instanceName }
                });
                // LicenseApiUrl is joined with "activate" as plain text, so it must end with a
                // slash.
                HttpResponseMessage response = await client.PostAsync(AppConfig.Instance.LicenseApiUrl + "activate", content);
                // The status code is not checked: an error answer is parsed the same way, and a
                // body that is not JSON throws to the caller.
                string jsonResponse = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<LsActivateResponse>(jsonResponse);

                if (result != null && result.Activated)
                {
                    // The raw answer overwrites any earlier file; the License folder must already
                    // exist or the write throws.
                    File.WriteAllText(AppConfig.Instance.Paths.AccessLicenseLsFilePath, jsonResponse);
                }
                return result;
            }
        }
    }
}
