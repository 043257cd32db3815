using System.Collections.Generic;
using System.Windows.Media;

namespace LanvoRo.ExportExcel.Helpers;

/// <summary>
/// Brushes are rebuilt on every read, so each caller owns its own mutable instance.
/// </summary>
public static class CustomPalette
{
    // 1. Deep Blue (003f5c)
    public static SolidColorBrush DeepBlue => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#003f5c"));

    // 2. Twilight Purple (58508d)
    public static SolidColorBrush TwilightPurple => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#58508d"));

    // 3. Sunset Rose (bc5090)
    public static SolidColorBrush SunsetRose => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#bc5090"));

    // 4. Coral Red (ff6361)
    public static SolidColorBrush CoralRed => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ff6361"));

    // 5. Golden Glow (ffa600)
    public static SolidColorBrush GoldenGlow => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffa600"));

    // 6. Clay Red (c7522a) - Mã: C7522A
    public static SolidColorBrush ClayRed => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c7522a"));

    // 7. Sandy Beige (e5c185) - Mã: E5C185
    public static SolidColorBrush SandyBeige => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e5c185"));

    // 8. Soft Sunlight (fbf2c4) - Mã: FBF2C4
    public static SolidColorBrush SoftSunlight => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#fbf2c4"));

    // 9. Sea Green (74a892) - Mã: 74a892
    public static SolidColorBrush SeaGreen => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#74a892"));

    // 10. Deep Teal (008585) - Mã: 008585
    public static SolidColorBrush DeepTeal => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#008585"));


    // Helper: Get all brushes
    public static List<SolidColorBrush> AllColors => new List<SolidColorBrush>
    {
        DeepBlue,
        SunsetRose,
        CoralRed,
        GoldenGlow,
        TwilightPurple,
        ClayRed,
        SandyBeige,
        SoftSunlight,
        SeaGreen,
        DeepTeal
    };
}
