/*
 * The license footer hides itself when a local license check passes or the grace period is still
 * running, and is shown otherwise. After the options window closes, it hides again if a license is
 * found.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanvoRo.Banner
{
    public partial class LicenseFooterView : UserControl
    {
        public LicenseFooterView()
        {
            InitializeComponent();

            if (LemonSqueezy.CheckLocalLicense.CheckLicenseAndLogin() == true || BannerGracePeriod.IsGracePeriodExpired() == false)
            {
                Visibility = Visibility.Collapsed;
            }
            else
            {
                Visibility = Visibility.Visible;
            }
        }

        private void BtnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            var window = new LicenseOptionsWindow();
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();

            if (LemonSqueezy.CheckLocalLicense.CheckLicenseAndLogin() == true)
            {
                Visibility = Visibility.Collapsed;
            }
        }
    }
}
