/*
 * Code-behind for a guide dialog. It sets the window icon and a guide picture from the configured
 * image folder, centres the window horizontally on the primary screen, and reports which button
 * closed it through DialogResult.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LanvoRo.ThisApp;

public partial class MlaDialogue
{
    public MlaDialogue()
    {
        InitializeComponent();
        Icon = AppConfig.Instance.IconWindow;
        GuideImage.Source = new BitmapImage(new Uri(Path.Combine(AppConfig.Instance.ImageFolder, "QuickExportGuide.png")));

        var s = SystemParameters.PrimaryScreenWidth;
        DialogueWd.Left = (s / 2) - (DialogueWd.Width / 2);
        DialogueWd.Top = 150;
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog and becomes that call's
        // return value.
        DialogResult = true;
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowImage_btn(object sender, RoutedEventArgs e)
    {
        ShowImage.Visibility = Visibility.Visible;
    }
}
