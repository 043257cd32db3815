using System.Windows;

namespace LanvoRo.SendError;

/// <summary>
/// Shows the last error (set in the statics by ShowError) with its details, and writes the
/// details to the log folder.
/// </summary>
public partial class ErrorWindow
{
    public static string ErrorMessage;
    public static string ErrorMessageDetail;

    public ErrorWindow(string appName, string version, string dllFolder, string logPath)
    {
        InitializeComponent();
        Icon = AppConfig.Instance.IconWindow;
        Title = $"{appName} - VER: {version}";
        MessageText.Text = ErrorMessage;
        DetailText.Text = ErrorMessageDetail;
        DetailExpander.Header = Localization.TranslationManager.Translate("Error_Details", "Details");
        BtnCopy.Content = Localization.TranslationManager.Translate("Error_Copy", "Copy");
        BtnClose.Content = Localization.TranslationManager.Translate("Error_Close", "Close");
        Logger.Append(ErrorMessageDetail, logPath);
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(ErrorMessageDetail ?? string.Empty);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
