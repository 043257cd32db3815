/*
 * Provides a non-activating prompt window that covers the monitor hosting Revit while a pick is in
 * progress. The constructor fills in the prompt texts and picks card colours that contrast with
 * the current Revit theme. Once the window handle exists, OnSourceInitialized adds the Win32
 * extended styles and stretches the window over that monitor, converting pixel bounds into WPF
 * units. The window is meant for a using block: Dispose closes it unless OnClosed has already
 * recorded a close.
 */
using LanvoRo;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LanvoRo.SelectionHelper
{
    public partial class PickObjectOverlayWindow : Window, IDisposable
    {
        /// <summary>
        /// Handle of the window whose monitor the overlay covers; IntPtr.Zero skips the monitor
        /// fitting and leaves the size and position from the XAML.
        /// </summary>
        private readonly IntPtr _revitHwnd;
        private bool _isClosed = false;

        public PickObjectOverlayWindow(IntPtr revitHwnd, string prompt, bool isMultiple = false, string customSubPrompt = null)
        {
            InitializeComponent();
            Icon = AppConfig.Instance.IconWindow;
            _revitHwnd = revitHwnd;
            TxtPrompt.Text = prompt;
            // The sub-prompt defaults to a finish hint for multiple picks and an Esc hint for
            // single picks; any non-null customSubPrompt replaces either.
            if (isMultiple)
            {
                TxtSubPrompt.Text = customSubPrompt ?? "Click Finish on the Options Bar to complete";
            }
            else
            {
                TxtSubPrompt.Text = customSubPrompt ?? "Press ESC to cancel";
            }

            ApplyRevitTheme();
        }

        #region Win32 API P/Invoke

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLongPtr32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLongPtr32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;

        private static int GetWindowLong(IntPtr hWnd, int nIndex)
        {
            // An IntPtr.Size of 8 means a 64-bit process, which takes the pointer-sized entry
            // point; a 32-bit process uses the other one. The result is cut to int.
            if (IntPtr.Size == 8)
                return (int)GetWindowLongPtr64(hWnd, nIndex).ToInt64();
            else
                return GetWindowLongPtr32(hWnd, nIndex);
        }

        private static void SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong)
        {
            if (IntPtr.Size == 8)
                SetWindowLongPtr64(hWnd, nIndex, new IntPtr(dwNewLong));
            else
                SetWindowLongPtr32(hWnd, nIndex, dwNewLong);
        }

        #endregion

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var hwnd = new WindowInteropHelper(this).Handle;
            // Reads the current extended style and ORs in the two flags, so styles WPF already set
            // are kept; WS_EX_NOACTIVATE keeps the window from being activated when it appears,
            // leaving focus with Revit for the pick.
            var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE);

            // Translate Revit HWND to a WPF screen coordinate and force into that monitor
            if (_revitHwnd != IntPtr.Zero)
            {
                var monitor = MonitorFromWindow(_revitHwnd, MONITOR_DEFAULTTONEAREST);
                var mi = new MONITORINFO();
                // GetMonitorInfo requires cbSize to hold the structure's size before the call;
                // MONITORINFO and RECT declare their fields in the Win32 order this marshalling
                // relies on.
                mi.cbSize = Marshal.SizeOf(mi);
                if (GetMonitorInfo(monitor, ref mi))
                {
                    double dpiScaleX = 1.0;
                    double dpiScaleY = 1.0;
                    
                    var source = PresentationSource.FromVisual(this);
                    if (source != null && source.CompositionTarget != null)
                    {
                        // TransformToDevice holds this window's DIP-to-pixel scale, so dividing
                        // pixel bounds by it gives WPF units; for example, a 3840-pixel-wide
                        // monitor at scale 1.5 yields a Width of 2560. Without a presentation
                        // source the scale stays 1 and pixels are used as they are.
                        dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
                        dpiScaleY = source.CompositionTarget.TransformToDevice.M22;
                    }

                    // rcMonitor is the whole monitor rather than the work area in rcWork, so the
                    // overlay spans the full screen, taskbar included.
                    Left = mi.rcMonitor.Left / dpiScaleX;
                    Top = mi.rcMonitor.Top / dpiScaleY;
                    Width = (mi.rcMonitor.Right - mi.rcMonitor.Left) / dpiScaleX;
                    Height = (mi.rcMonitor.Bottom - mi.rcMonitor.Top) / dpiScaleY;
                }
            }
        }

        #region Win32 structures

        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        #endregion

        protected override void OnClosed(EventArgs e)
        {
            // Recorded so that Dispose does not close a window that was already closed elsewhere.
            _isClosed = true;
            base.OnClosed(e);
        }

        public void Dispose()
        {
            if (!_isClosed)
            {
                // Closing during dispose is best effort; any exception from it is swallowed, so
                // leaving the caller's using block never throws from here.
                try
                {
                    this.Close();
                }
                catch { }
            }
        }

        private void ApplyRevitTheme()
        {
            bool isDark = IsRevitDarkTheme();

            if (isDark)
            {
                // Light theme (Revit Dark mode)
                CardBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F2F2F7"));
                CardBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD1D1D6"));
                TxtPrompt.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1C1C1E"));
                TxtSubPrompt.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF636366"));
            }
            else
            {
                // Dark theme (Revit Light mode)
                CardBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5252526"));
                CardBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF3E3E42"));
                TxtPrompt.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF1F1F1"));
                TxtSubPrompt.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9E9E9E"));
            }
        }

        private static bool IsRevitDarkTheme()
        {
            try
            {
                // The theme manager is looked up by name at run time; if the type or its
                // CurrentTheme property is absent, or reading it throws, the method returns false
                // and the dark card meant for Revit's light theme is applied.
                var type = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                if (type != null)
                {
                    var prop = type.GetProperty("CurrentTheme");
                    if (prop != null)
                    {
                        var theme = prop.GetValue(null);
                        if (theme != null)
                        {
                            return theme.ToString().Equals("Dark", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }
            catch { }
            return false; // Assume Revit light theme if unknown
        }
    }
}
