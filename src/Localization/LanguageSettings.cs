/*
 * Shape of the language file; SelectedLanguage defaults to "en-US".
 */
namespace LanvoRo.Localization;

public class LanguageSettings
{
    public string SelectedLanguage { get; set; } = "en-US";
}
