/*
 * Offers two ways forward once the grace period is over: opening a checkout page in the browser,
 * or opening the license manager window. Either way closes both this window and its owner.
 */
using System.Windows;
using LanvoRo.LemonSqueezy;

namespace LanvoRo.Banner
{
    /// <summary>
    /// Window hiển thị 2 tùy chọn sau khi đã hết thời gian dùng thử (Grace Period).
    /// </summary>
    public partial class LicenseOptionsWindow : Window
    {
        public LicenseOptionsWindow()
        {
            InitializeComponent();
            this.Icon = AppConfig.Instance.IconWindow;
        }

        private void BtnGetKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute true hands the address to the shell, which opens the default
                // browser. If this throws, both windows stay open and an error box is shown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://shop.example/checkout/buy/YOUR_PRODUCT_ID?media=0",
                    UseShellExecute = true
                });
                // LicenseFooterView sets Owner to its host window. The null check covers a window
                // shown without an owner.
                Owner?.Close(); // Đóng luôn cửa sổ cha phía dưới
                this.Close();
            }
            catch (global::System.Exception)
            {
                MessageBox.Show("Unable to open the web browser. Please visit our website manually to get a key.", 
                    "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnHaveKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var licenseManager = new LicenseManagerLs();
                // Show is non-modal, so LicenseManagerLs stays open after this window and its
                // owner close.
                licenseManager.Show();
                Owner?.Close(); // Đóng luôn cửa sổ cha phía dưới
                this.Close();
            }
            catch (global::System.Exception)
            {
                MessageBox.Show("An unexpected error occurred. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                
            }
            
        }
    }
}
