/*
 * Provides seven pastel colors as WPF brushes built from RGB values, plus a list of all seven.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace LanvoRo.ExportExcel.Helpers
{
    public static class PastelRainbowPalette
    {
        /// <summary>
        /// Each read creates a new brush, so changing a returned brush does not affect later reads.
        /// </summary>
        public static SolidColorBrush PastelRed => new SolidColorBrush(Color.FromRgb(255, 179, 186));
        public static SolidColorBrush PastelOrange => new SolidColorBrush(Color.FromRgb(255, 223, 186));
        public static SolidColorBrush PastelYellow => new SolidColorBrush(Color.FromRgb(255, 255, 186));
        public static SolidColorBrush PastelGreen => new SolidColorBrush(Color.FromRgb(186, 255, 201));
        public static SolidColorBrush PastelBlue => new SolidColorBrush(Color.FromRgb(186, 225, 255));
        public static SolidColorBrush PastelIndigo => new SolidColorBrush(Color.FromRgb(204, 204, 255));
        public static SolidColorBrush PastelViolet => new SolidColorBrush(Color.FromRgb(255, 186, 255));

        /// <summary>
        /// The list is rebuilt on every read. It orders the colors red, green, orange, blue,
        /// yellow, indigo, violet, not in declaration order.
        /// </summary>
        public static List<SolidColorBrush> AllColors => new List<SolidColorBrush>
        {
            PastelRed,
            PastelGreen,
            PastelOrange,
            PastelBlue,
            PastelYellow,
            PastelIndigo,
            PastelViolet
        };
    }
}
