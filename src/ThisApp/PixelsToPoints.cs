/*
 * Converts a bitmap's size into a width counted in average character widths of a given font and a
 * height in typographic points.
 */
using Autodesk.Revit.DB;
using System.Windows.Forms;
using ClosedXML.Excel;
using System.Drawing;

namespace LanvoRo.ThisApp {
    public static class PixelsToPoints
    {
        public static int PixelsToPointsWidth(Bitmap image, Font font)
        {
            // The average character width is the rendered width of the alphabet in this font
            // divided by 27, truncated to an integer. For example, 189 pixels gives 7, so a
            // 700-pixel-wide image returns 100.
            int pixelSize = TextRenderer.MeasureText("abcdefghijklmnopqrstuvwxyz", font).Width / 27;

            var imageWidth = image.Size.Width;

            return imageWidth / pixelSize;
        }

        public static int PixelsToPointsHeight(Bitmap image)
        {
            // Get vertical resolution of image in DPI
            var imageHeight = image.Size.Height;
            var imageVerticalResolutionDpi = image.VerticalResolution;
            // A point is 1/72 inch, so points equal pixels times 72 divided by DPI. For example,
            // 300 pixels at 96 DPI gives 225 points, and the cast truncates any fraction.
            var points = (float)imageHeight * 72 / imageVerticalResolutionDpi;
            return (int)points;
        }
    }
}
