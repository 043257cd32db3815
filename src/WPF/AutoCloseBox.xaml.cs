using System;
using System.Windows.Threading;

namespace LanvoRo.WPF;

/// <summary>
/// Modal message box that closes itself after the given time; callers set MessageTextBlock.
/// </summary>
public partial class AutoCloseBox
{
    public AutoCloseBox(int milliseconds)
    {
        InitializeComponent();
        Icon = AppConfig.Instance.IconWindow;
        Title = Localization.TranslationManager.Translate("Title_Notification", "LanvoRo Notification!");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Close();
        };
        // The countdown starts once the box is shown.
        Loaded += (_, _) => timer.Start();
    }
}
