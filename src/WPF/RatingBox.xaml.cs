/*
 * Shows a rating prompt with translated texts and an optional logo, then records the user's choice
 * in two flags. Each button closes the window, so the caller reads Vote and Never once the window
 * has closed; if neither is set, the user chose Later or closed the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LanvoRo.WPF;

/// <summary>
/// Asks the user to rate the add-in: Vote opens the add-in's web page, Never stops asking.
/// </summary>
public partial class RatingBox
{
    public bool Vote { get; private set; }
    public bool Never { get; private set; }

    private readonly string _appWeb;

    public RatingBox(string imageFolder, string appWeb)
    {
        InitializeComponent();
        Icon = AppConfig.Instance.IconWindow;
        _appWeb = appWeb;
        // A null imageFolder is treated as empty, and the logo is loaded only if the combined path
        // exists.
        string logo = Path.Combine(imageFolder ?? string.Empty, "LanvoRo_Logo_32.png");
        if (File.Exists(logo)) Logo.Source = new BitmapImage(new Uri(logo, UriKind.Absolute));
        RateText.Text = Localization.TranslationManager.Translate("Rating_Text", "Enjoying LanvoRo? Please take a moment to rate it.");
        BtnRate.Content = Localization.TranslationManager.Translate("Rating_Rate", "Rate now");
        BtnLater.Content = Localization.TranslationManager.Translate("Rating_Later", "Later");
        BtnNever.Content = Localization.TranslationManager.Translate("Rating_Never", "Never");
    }

    private void BtnRate_Click(object sender, RoutedEventArgs e)
    {
        // Vote is set before the launch, so it stays true even when opening the page fails.
        Vote = true;
        try
        {
            // UseShellExecute lets the shell open the address, such as a web link in the default
            // browser; any failure only goes to the debug output.
            Process.Start(new ProcessStartInfo(_appWeb) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }
        Close();
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        // Leaves Vote and Never both false.
        Close();
    }

    private void BtnNever_Click(object sender, RoutedEventArgs e)
    {
        Never = true;
        Close();
    }
}
