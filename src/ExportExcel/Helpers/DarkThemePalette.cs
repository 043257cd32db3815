using System.Collections.Generic;
using System.Windows.Media;

namespace LanvoRo.ExportExcel.Helpers;

/// <summary>
/// Colors use byte RGB with full alpha; each getter returns a fresh brush, so per-use changes stay
/// local.
/// </summary>
public static class DarkThemePalette
{
    // 1. Dark Blue - Tailwind blue-900
    public static SolidColorBrush DarkBlue => new SolidColorBrush(Color.FromRgb(30, 58, 138));

    // 2. Dark Green - Tailwind green-900
    public static SolidColorBrush DarkGreen => new SolidColorBrush(Color.FromRgb(20, 83, 45));

    // 3. Dark Red - Tailwind red-900
    public static SolidColorBrush DarkRed => new SolidColorBrush(Color.FromRgb(127, 29, 29));

    // 4. Dark Purple - Tailwind purple-900
    public static SolidColorBrush DarkPurple => new SolidColorBrush(Color.FromRgb(88, 28, 135));

    // 5. Dark Teal
    public static SolidColorBrush DarkTeal => new SolidColorBrush(Color.FromRgb(19, 78, 94));

    // 6. Dark Magenta - Tailwind fuchsia-900
    public static SolidColorBrush DarkMagenta => new SolidColorBrush(Color.FromRgb(112, 26, 117));

    // 7. Dark Orange - Tailwind orange-700
    public static SolidColorBrush DarkOrange => new SolidColorBrush(Color.FromRgb(194, 65, 12));

    // Helper to get all brushes as a list
    public static List<SolidColorBrush> AllColors => new List<SolidColorBrush>
    {
        DarkBlue,
        DarkGreen,
        DarkRed,
        DarkPurple,
        DarkTeal,
        DarkMagenta,
        DarkOrange
    };
}
