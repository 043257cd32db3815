/*
 * Shows a small notice that the Excel sync runs in the background, with the tracked file path
 * taken from PathX in the DynamicData settings JSON. When its handle is created, the window moves
 * itself to the bottom-right corner of the work area. Callers can toggle click-through, which lets
 * mouse input pass through to the windows beneath.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LanvoRo.DynamicData.Helpers;
using LanvoRo.Localization;
using Newtonsoft.Json;

namespace LanvoRo.DynamicData.Dialogs
{
    /// <summary>
    /// Interaction logic for NoteBox.xaml
    /// </summary>
    public partial class NoteBox : Window
    {
        /// <summary>
        /// Stays null when the settings file is missing, unreadable or has no PathX, and the path
        /// box is then empty.
        /// </summary>
        private       string _pathX;

        public NoteBox()
        {
            InitializeComponent();
            // Must run before ExcelPath.Text is assigned below, or the box would show nothing.
            ReadJson();
            SetupLanguage();

            ExcelPath.Text = this._pathX;
        }

        private void SetupLanguage()
        {
            TxtSyncTitle.Text = TranslationManager.Translate("NoteBox_SyncTitle", "SYNC PROCESS RUNNING");
            TxtTrackingFile.Text = TranslationManager.Translate("NoteBox_TrackingFile", "Tracking File:");
            TxtWarningTitle.Text = TranslationManager.Translate("NoteBox_WarningTitle", "Background sync process active");
            TxtWarning1.Text = TranslationManager.Translate("NoteBox_Warning1", "• The sync runs automatically when you save the Excel file.");
            TxtWarning2.Text = TranslationManager.Translate("NoteBox_Warning2", "• To stop the sync process, please close Excel.");
            TxtWarning3.Text = TranslationManager.Translate("NoteBox_Warning3", "• You can continue using Revit normally while the process is running.");
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Vị trí phía dưới bên phải, không bị taskbar
            WindowStartupLocation = WindowStartupLocation.Manual;

            // WorkArea is the primary screen's area, in device-independent units, minus the
            // taskbar.
            System.Windows.Rect workingArea = SystemParameters.WorkArea; // vùng không bị 
                                                                         // taskbar chiếm

            // Đo kích thước thực tế của window
            Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

            // Measuring with unlimited space gives the size the content wants. Example: a
            // 1920x1040 work area and a 300x120 window give Left 1620 and Top 920.
            Left = workingArea.Right - DesiredSize.Width;    // bám sát bên phải
            Top = workingArea.Bottom - DesiredSize.Height;  // bám sát trên taskbar
        }

        private void ReadJson()
        {
            try
            {
                if(!File.Exists(AppConfig.Instance.Paths.DynamicDataSettingsPath)) return;

                string json = File.ReadAllText(AppConfig.Instance.Paths.DynamicDataSettingsPath);
                DynamicDataSettings settings = JsonConvert.DeserializeObject<DynamicDataSettings>(json);

                _pathX = settings?.PathX;
            }
            catch (System.Exception e)
            {
                // ignored
            }
        }


        [DllImport("user32.dll")]
        public static extern int GetWindowLong(System.IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(System.IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// Index of the extended window styles for GetWindowLong and SetWindowLong.
        /// </summary>
        private const int GWL_EXSTYLE = -20;

        /// <summary>
        /// This extended style makes the window pass mouse hits to the windows below it.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x00000020;

        private const int WS_EX_LAYERED = 0x00080000;

        public void EnableClickThrough()
        {
            // The handle is zero until the window's source exists, so these calls only have an
            // effect after the window has been shown.
            var hwnd = new WindowInteropHelper(this).Handle;
            var extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // OR-ing in the flag keeps every other extended style the window already has.
            SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_TRANSPARENT);
        }

        public void DisableClickThrough()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // AND-ing with the complement clears only the click-through bit.
            SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle & ~WS_EX_TRANSPARENT);
        }
    }
}
