namespace LanvoRo.Others;

/// <summary>
/// Export Excel settings saved as JSON at Paths.ExportExcelPath; Schedule Link reads
/// CultureFormatIndex and TryNumberFormat from the same file.
/// </summary>
public class ExcelSettings
{
    public bool OpenFile { get; set; }
    public bool SeparateSheet { get; set; }
    public bool Summary { get; set; }
    public bool AddUserName { get; set; }
    public bool OneFile { get; set; }
    public bool MultiFile { get; set; }
    public bool RememberPath { get; set; }
    public bool TabColorCheck { get; set; }
    public bool HeaderColorCheck { get; set; }
    public bool AlignCenter { get; set; }
    public bool AlignLeft { get; set; }
    public bool TryNumberFormat { get; set; }
    public string SheetName { get; set; }
    public string DocTitle { get; set; }
    public string PathX { get; set; }
    public string UserNameText { get; set; }
    public string SeStyle { get; set; }
    public int SeColorIndex { get; set; }
    // Index into NumberCultures.Cultures.
    public int CultureFormatIndex { get; set; }
}
