namespace LanvoRo.WPF;

/// <summary>
/// Modeless "please wait" window shown while a long task runs; callers set GuideText.
/// </summary>
public partial class WaitingWindow
{
    public WaitingWindow()
    {
        InitializeComponent();
        Icon = AppConfig.Instance.IconWindow;
        GuideText.Text = Localization.TranslationManager.Translate("Msg_PleaseWait", "Please wait...");
    }
}
