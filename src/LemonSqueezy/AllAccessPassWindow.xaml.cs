using LanvoRo.Localization;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace LanvoRo.LemonSqueezy
{
    /// <summary>
    /// Interaction logic for AllAccessPassWindow.xaml
    /// </summary>
    public partial class AllAccessPassWindow : Window
    {
        /// <summary>
        /// Stays at least 1: the decrease button stops at 1 and TextChanged only stores values
        /// above 0.
        /// </summary>
        private int _quantity = 1; // Mặc định là 1

        public AllAccessPassWindow()
        {
            InitializeComponent();
            // Translate returns the English default given for each key, so every text is filled
            // even when no language is loaded.
            SetupLanguage();
            // Gán icon từ cấu hình chung
            this.Icon = AppConfig.Instance.IconWindow;
        }

        private void SetupLanguage()
        {
            this.Title = TranslationManager.Translate("Title_AllAccessPass", "Unlock LANVORO All-Access Pass");

            // Ngôn ngữ cho phần chọn số lượng
            Txt_Quantity.Text = TranslationManager.Translate(
                "Txt_Quantity",
                "Quantity:"
            );

            TxtMainTitle.Text = TranslationManager.Translate(
                "Txt_AllAccessMainTitle",
                "LANVORO ALL-ACCESS PASS"
            );

            TxtSubTitle.Text = TranslationManager.Translate(
                "Txt_AllAccessSubTitle",
                "Take your workflow to the next level."
            );

            // The trailing space separates each title run from its description run; LoadLanguage
            // keeps trailing spaces so translations can do the same.
            RunAdFreeTitle.Text = TranslationManager.Translate(
                "Run_AdFreeTitle",
                "Ad-Free Experience: "
            );
            RunAdFreeDesc.Text = TranslationManager.Translate(
                "Run_AdFreeDesc",
                "Enjoy a clean interface with absolutely no interruptions."
            );

            RunFocusTitle.Text = TranslationManager.Translate(
                "Run_FocusTitle",
                "Enhanced Focus: "
            );
            RunFocusDesc.Text = TranslationManager.Translate(
                "Run_FocusDesc",
                "Minimize distractions and concentrate fully on your design projects."
            );

            RunUniversalTitle.Text = TranslationManager.Translate(
                "Run_UniversalTitle",
                "Universal Access: "
            );
            RunUniversalDesc.Text = TranslationManager.Translate(
                "Run_UniversalDesc",
                "One pass applies automatically to all current free LANVORO plugins."
            );

            RunSupportTitle.Text = TranslationManager.Translate(
                "Run_SupportTitle",
                "Priority Support: "
            );
            RunSupportDesc.Text = TranslationManager.Translate(
                "Run_SupportDesc",
                "Jump to the front of the line when you need technical assistance."
            );

            RunPremiumTitle.Text = TranslationManager.Translate(
                "Run_PremiumTitle",
                "Premium Features: "
            );
            RunPremiumDesc.Text = TranslationManager.Translate(
                "Run_PremiumDesc",
                "Get exclusive access to advanced tools in all upcoming updates."
            );

            BtnUpgrade.Content = TranslationManager.Translate(
                "Btn_UpgradeNow",
                "Upgrade Now"
            );
            BtnActivate.Content = TranslationManager.Translate(
                "Btn_AlreadyHaveLicense",
                "I already have a license"
            );
            BtnLater.Content = TranslationManager.Translate(
                "Btn_MaybeLater",
                "Maybe Later"
            );

        }

        /// <summary>
        /// An empty box sends 1, not the last valid number. For example, typing 5 and then clearing
        /// the box still leaves _quantity at 5, but 1 is sent.
        /// </summary>
        private void BtnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // Lấy số lượng hiện tại từ biến _quantity (đảm bảo nó luôn chuẩn theo textbox)
            int qty = _quantity;

            // Xử lý nếu người dùng xóa trống textbox nhưng chưa kịp kích nút, fallback về 1
            if (string.IsNullOrEmpty(TxtQuantity.Text))
            {
                qty = 1;
            }

            // Nối số lượng vào link thanh toán
            string checkoutUrl = $"https://store.example/checkout/buy/CHECKOUT_ID_PLACEHOLDER?quantity={qty}";

            // UseShellExecute lets the shell open the URL in the default browser instead of trying
            // to start it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = checkoutUrl,
                UseShellExecute = true
            });
            this.Close();
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The pass window closes before the modal license dialog opens, so the two are never shown
        /// together.
        /// </summary>
        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            var licenseWindow = new LicenseManagerLs();
            licenseWindow.ShowDialog();
        }

        // 1. Nút giảm số lượng
        private void BtnDecreaseQty_Click(object sender, RoutedEventArgs e)
        {
            // Lower bound: the quantity never drops below 1 through this button.
            if (_quantity > 1)
            {
                _quantity--;
                TxtQuantity.Text = _quantity.ToString();
            }
        }

        // 2. Nút tăng số lượng
        private void BtnIncreaseQty_Click(object sender, RoutedEventArgs e)
        {
            _quantity++;
            TxtQuantity.Text = _quantity.ToString();
        }

        // 3. Xử lý sự kiện gõ phím - CHỈ CHO PHÉP NHẬP SỐ
        private void TxtQuantity_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Kiểm tra xem ký tự người dùng vừa gõ có phải là số nguyên hay không
            e.Handled = !int.TryParse(e.Text, out _);
        }

        // 4. Kiểm tra và chuẩn hóa số lượng nếu người dùng dán dữ liệu (Paste) hoặc xóa ô nhập
        private void TxtQuantity_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // "0", negative values and numbers too big for int fail this test and fall through to
            // the revert below. Setting Text there raises TextChanged again, but the restored
            // value parses, so there is no loop.
            if (int.TryParse(TxtQuantity.Text, out int currentVal) && currentVal > 0)
            {
                _quantity = currentVal;
            }
            else
            {
                // Nếu ô text bị xóa hết, tạm thời chấp nhận trống để người dùng gõ tiếp
                if (string.IsNullOrEmpty(TxtQuantity.Text))
                {
                    // Cho phép trống trong lúc đang gõ
                    return;
                }
                else
                {
                    // Nếu dán chữ vào (vượt qua lớp bảo vệ phím gõ) thì ép về giá trị cũ
                    TxtQuantity.Text = _quantity.ToString();
                }
            }
        }
    }
}
