/*
 * Sorts every opaque named WPF color into a light pool and a dark pool, once, in the static
 * constructor. It then returns random colors from whichever pool matches the lightness of a
 * reference brush. The pools and the shared Random are filled before any member runs, so
 * GetRandomNamedColor needs no setup call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace LanvoRo.ExportExcel.Helpers
{
    public static class NamedColorsCl
    {
        private static readonly List<Color> LightColors;
        private static readonly List<Color> DarkColors;
        private static readonly Random Randomizer;

        static NamedColorsCl()
        {
            LightColors = new List<Color>();
            DarkColors = new List<Color>();
            Randomizer = new Random();

            // Reflection over the public static properties of Colors yields each predefined color.
            // The type check skips any property that is not a Color.
            PropertyInfo[] colorProperties = typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static);
            foreach (var property in colorProperties)
            {
                if (property.PropertyType == typeof(Color))
                {
                    Color color = (Color)property.GetValue(null);
                    
                    // Skip transparent colors (alpha = 0 or color is transparent)
                    if (color.A == 0 || color.ToString() == "#00FFFFFF")
                        continue;

                    if (IsLightColor(color))
                    {
                        LightColors.Add(color);
                    }
                    else
                    {
                        DarkColors.Add(color);
                    }
                }
            }
        }

        /// <summary>
        /// Computes weighted luminance scaled to 0..1. For example, yellow (255, 255, 0) gives
        /// (76.2 + 149.7) / 255 ≈ 0.886, which is light. A value of exactly 0.5 counts as dark.
        /// </summary>
        public static bool IsLightColor(Color color)
        {
            // Calculate luminance
            double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
            return luminance > 0.5;
        }

        public static SolidColorBrush GetRandomNamedColor(SolidColorBrush referenceColor)
        {
            // A missing reference returns gray instead of throwing.
            if (referenceColor == null)
                return new SolidColorBrush(Colors.Gray);

            bool isReferenceLight = IsLightColor(referenceColor.Color);

            // A light reference draws from the light pool, so the result matches the reference's
            // lightness instead of contrasting with it.
            List<Color> targetColorPool = isReferenceLight ? LightColors : DarkColors;

            // Handle edge case: empty pool
            if (targetColorPool.Count == 0)
                return new SolidColorBrush(Colors.Gray);

            // Get a random color from the target pool
            Color randomColor = targetColorPool[Randomizer.Next(targetColorPool.Count)];
            return new SolidColorBrush(randomColor);
        }
    }
}
