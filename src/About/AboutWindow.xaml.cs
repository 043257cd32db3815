using LanvoRo.Localization;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace LanvoRo.About
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            Title = TranslationManager.Translate("Panel_About", "About");
            TxtName.Text = AppConfig.Instance.AppName;
            TxtVersion.Text = string.Format(TranslationManager.Translate("Txt_AboutVersion", "Version: {0}"), AppConfig.AssemVersion);
            TxtWeb.Text = AppConfig.Instance.AppWeb;
            // AppWeb must be an absolute address, or the Uri constructor throws and the window
            // fails to open.
            LinkWeb.NavigateUri = new Uri(AppConfig.Instance.AppWeb);
        }

        private void LinkWeb_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the address in the default browser.
            Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
        }
    }
}
