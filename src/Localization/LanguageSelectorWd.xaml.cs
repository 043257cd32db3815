/*
 * Dialog that lets the user pick a UI language from radio buttons whose Tag holds a language code.
 * It preselects the saved code and, on OK, saves a changed choice and shows a restart message in
 * the chosen language. A choice that is unchanged or missing simply closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.ThisApp;

namespace LanvoRo.Localization;

/// <summary>
/// Interaction logic for LanguageSelectorWd.xaml
/// </summary>
public partial class LanguageSelectorWd
{
    /// <summary>
    /// _originalLangCode is the code read from the file when the dialog opened. OK compares the
    /// current selection against it to decide whether anything needs saving.
    /// </summary>
    private string _selectedLangCode = null;
    private readonly string _originalLangCode = null;

    public LanguageSelectorWd()
    {
        InitializeComponent();

        Icon = AppConfig.Instance.IconWindow;

        // Đọc file json khi mở hộp thoại
        _originalLangCode = LanguageConfigHelper.LoadLanguage();

        // Cập nhật giao diện tick vào ô radio button
        SetCurrentLanguage(_originalLangCode);
    }

    /// <summary>
    /// Checks the first radio button whose Tag text equals the code. An empty code or one with no
    /// matching button leaves every button unchecked and the selection empty.
    /// </summary>
    private void SetCurrentLanguage(string langCode)
    {
        if (string.IsNullOrEmpty(langCode)) return;

        foreach (var child in LanguageStackPanel.Children)
        {
            if (child is not RadioButton rb || rb.Tag == null) continue;
            if (rb.Tag.ToString() != langCode) continue;
            rb.IsChecked = true;
            _selectedLangCode = langCode;
            break;
        }
    }

    private void Language_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb)
        {
            _selectedLangCode = rb.Tag.ToString();
        }
    }

    /// <summary>
    /// An empty selection or the language already saved closes the dialog without writing the file.
    /// </summary>
    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_selectedLangCode) || _selectedLangCode == _originalLangCode)
        {
            Close();
            return;
        }

        // Nothing was saved when writing fails: the error is shown and no restart is asked for.
        if (!LanguageConfigHelper.SaveLanguage(_selectedLangCode))
        {
            return;
        }

        string restartMessage = GetRestartMessage(_selectedLangCode);

        // The dialog is hidden while the restart message is open and closed only after the message
        // is dismissed.
        Hide();

        MyMsgBox.Show(restartMessage, "LanvoRo Revit Plugin", MessageBoxButton.OK, MessageBoxImage.Information);

        Close();
    }

    /// <summary>
    /// Codes not listed here, including "en-US", fall back to the English message.
    /// </summary>
    private string GetRestartMessage(string language)
    {
        return language switch
        {
            "es-ES" => "Por favor, reinicie el programa para que el cambio de idioma surta efecto.",
            "fr-FR" => "Veuillez redémarrer le programme pour que le changement de langue prenne effet.",
            "zh-CN" => "请重启程序以使语言更改生效。",
            "zh-TW" => "請重新啟動程式以使語言變更生效。",
            "pt-BR" => "Por favor, reinicie o programa para que a alteração de idioma tenha efeito.",
            "ar-SA" => "يرجى إعادة تشغيل البرنامج حتى يسري تغيير اللغة.",
            "vi-VN" => "Vui lòng khởi động lại chương trình để thay đổi ngôn ngữ có hiệu lực.",
            _ => "Please restart the program for the language change to take effect.",
        };
    }
}
