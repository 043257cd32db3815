using System.Windows;
using System.Windows.Controls;
using LanvoRo.Localization;

namespace LanvoRo.DynamicData.Dialogs
{
    /// <summary>
    /// Interaction logic for ProcessBarWindow.xaml
    /// </summary>
    public partial class ProcessBarWindow : Window
    {
        public ProcessBarWindow()
        {
            InitializeComponent();
            SetupLanguage();
        }

        private void SetupLanguage()
        {
            TbProgress.Text = TranslationManager.Translate("Progress_Preparing", "Preparing...");
            BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        }

        /// <summary>
        /// Trạng thái xem người dùng có yêu cầu hủy hay không.
        /// </summary>
        public bool IsCancellationRequested { get; private set; }

        /// <summary>
        /// Cancel raises a one-way flag that nothing here resets, so each window instance serves
        /// one run. Disabling the button stops repeated requests.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsCancellationRequested = true;
            TbProgress.Text = TranslationManager.Translate("Progress_Canceling", "Canceling...");
            BtnCancel.IsEnabled = false; // Khóa nút hủy
                                         // KHÔNG gọi Close() ở đây; để vòng lặp tự đóng hoặc do process runner gọi Close() sau khi dừng
        }
    }
}
