using System.Collections.Generic;
using System.Globalization;

namespace LanvoRo.ThisApp;

/// <summary>
/// Number cultures offered by the Export Excel window; index 0 is the computer's own culture.
/// </summary>
public static class NumberCultures
{
    public static IList<CultureFormat> Cultures { get; } = new List<CultureFormat>
    {
        new(null, "Current culture"),
        new(CultureInfo.InvariantCulture, "Invariant (1,234.56)"),
        new(new CultureInfo("en-US"), "en-US (1,234.56)"),
        new(new CultureInfo("de-DE"), "de-DE (1.234,56)"),
        new(new CultureInfo("fr-FR"), "fr-FR (1 234,56)"),
        new(new CultureInfo("es-ES"), "es-ES (1.234,56)"),
        new(new CultureInfo("pt-BR"), "pt-BR (1.234,56)"),
        new(new CultureInfo("vi-VN"), "vi-VN (1.234,56)"),
        new(new CultureInfo("zh-CN"), "zh-CN (1,234.56)"),
    };
}

public class CultureFormat
{
    // Null stands for the current culture.
    public CultureInfo Culture { get; }
    public string Name { get; }

    public CultureFormat(CultureInfo culture, string name)
    {
        Culture = culture;
        Name = name;
    }

    public override string ToString() => Name;
}
