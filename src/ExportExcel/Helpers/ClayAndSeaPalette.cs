/*
 * Exposes five fixed colors as WPF brushes, each parsed from a hex string by ColorConverter, plus
 * a list of all five in declaration order.
 */
using System.Collections.Generic; 
using System.Windows.Media;

namespace LanvoRo.ExportExcel.Helpers
{
    public static class ClayAndSeaPalette
    {
        /// <summary>
        /// Each read builds and returns a new brush, so a caller can change the one it gets without
        /// affecting others. AllColors likewise builds a fresh list on every read.
        /// </summary>
        public static SolidColorBrush ClayRed => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c7522a"));
        public static SolidColorBrush SandyBeige => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e5c185"));
        public static SolidColorBrush SoftSunlight => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#fbf2c4"));
        public static SolidColorBrush SeaGreen => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#74a892"));
        public static SolidColorBrush DeepTeal => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#008585"));

        public static List<SolidColorBrush> AllColors => new List<SolidColorBrush>
        {
            ClayRed,
            SandyBeige,
            SoftSunlight,
            SeaGreen,
            DeepTeal
        };
    }
}
