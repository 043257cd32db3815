using System.Collections.Generic;
using System.Windows.Media;

namespace LanvoRo.ExportExcel.Helpers;

/// <summary>
/// Every property getter builds a new brush, so callers get an unfrozen instance they may change
/// without affecting others; the cost is a parse and allocation per read.
/// </summary>
public static class MoodySunsetPalette
{
    // 1. Xanh thẫm (Deep Blue)
    public static SolidColorBrush DeepBlue => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#003f5c"));

    // 2. Tím Dạ lan (Twilight Purple)
    public static SolidColorBrush TwilightPurple => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#58508d"));

    // 3. Hồng Chiều tà (Sunset Rose)
    public static SolidColorBrush SunsetRose => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#bc5090"));

    // 4. Ráng đỏ (Coral Red)
    public static SolidColorBrush CoralRed => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ff6361"));

    // 5. Vàng kim (Golden Glow)
    public static SolidColorBrush GoldenGlow => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffa600"));

    // Helper to get all brushes as a list if needed
    public static List<SolidColorBrush> AllColors => new List<SolidColorBrush>
    {
        DeepBlue,
        SunsetRose,
        CoralRed,
        GoldenGlow,
        TwilightPurple
    };
}
