/*
 * Describes one ClosedXML border style as WPF stroke settings so the style can be drawn as a line
 * sample. The constructor takes an XLBorderStyleValues member and sets every property from it: the
 * enum name, a translated label, a stroke thickness, an optional dash pattern and two flags for
 * the styles a plain stroke cannot express.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using LanvoRo.ExportExcel.Helpers;

namespace LanvoRo.ExportExcel
{
    public class BorderStyleItem
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public double StrokeThickness { get; set; }
        /// <summary>
        /// Null means a solid line. Entries alternate dash and gap lengths, and WPF scales them by
        /// StrokeThickness, so Hair's { 1, 2 } at thickness 0.5 gives 0.5-unit dashes with 1-unit
        /// gaps.
        /// </summary>
        public DoubleCollection StrokeDashArray { get; set; }
        /// <summary>
        /// Double is given a single solid 1.0 stroke below, so this flag is the only property that
        /// tells it apart from Thin.
        /// </summary>
        public bool IsDouble { get; set; }
        public bool IsNone { get; set; }

        public BorderStyleItem(XLBorderStyleValues style)
        {
            Name = style.ToString();
            // Looks up a key such as Border_Dashed and falls back to the raw enum name when no
            // translation is found.
            DisplayName = Localization.TranslationManager.Translate($"Border_{style}", style.ToString());
            IsDouble = style == XLBorderStyleValues.Double;
            IsNone = style == XLBorderStyleValues.None;
            
            switch (style)
            {
                // None gets zero thickness and no dashes, and IsNone also marks it, so a caller
                // does not have to test the thickness.
                case XLBorderStyleValues.None:
                    StrokeThickness = 0.0;
                    StrokeDashArray = null;
                    break;
                case XLBorderStyleValues.Hair:
                    StrokeThickness = 0.5;
                    StrokeDashArray = new DoubleCollection { 1, 2 };
                    break;
                case XLBorderStyleValues.Dotted:
                    StrokeThickness = 1.0;
                    StrokeDashArray = new DoubleCollection { 1, 2 };
                    break;
                case XLBorderStyleValues.DashDot:
                    StrokeThickness = 1.0;
                    StrokeDashArray = new DoubleCollection { 3, 2, 1, 2 };
                    break;
                case XLBorderStyleValues.Thin:
                    StrokeThickness = 1.0;
                    StrokeDashArray = null;
                    break;
                case XLBorderStyleValues.DashDotDot:
                    StrokeThickness = 1.0;
                    StrokeDashArray = new DoubleCollection { 3, 2, 1, 2, 1, 2 };
                    break;
                case XLBorderStyleValues.Dashed:
                    StrokeThickness = 1.0;
                    StrokeDashArray = new DoubleCollection { 3, 3 };
                    break;
                // Medium styles reuse the thin dash patterns at thickness 2.0. Because dash
                // lengths scale with thickness, their dashes and gaps come out twice as long as
                // the thin ones.
                case XLBorderStyleValues.MediumDashDotDot:
                    StrokeThickness = 2.0;
                    StrokeDashArray = new DoubleCollection { 3, 2, 1, 2, 1, 2 };
                    break;
                case XLBorderStyleValues.MediumDashed:
                    StrokeThickness = 2.0;
                    StrokeDashArray = new DoubleCollection { 3, 3 };
                    break;
                case XLBorderStyleValues.MediumDashDot:
                    StrokeThickness = 2.0;
                    StrokeDashArray = new DoubleCollection { 3, 2, 1, 2 };
                    break;
                case XLBorderStyleValues.Medium:
                    StrokeThickness = 2.0;
                    StrokeDashArray = null;
                    break;
                // No slant is drawn here. SlantDashDot is rendered as the DashDot pattern at a
                // thickness between the thin and medium styles.
                case XLBorderStyleValues.SlantDashDot:
                    StrokeThickness = 1.5;
                    StrokeDashArray = new DoubleCollection { 3, 2, 1, 2 };
                    break;
                case XLBorderStyleValues.Double:
                    StrokeThickness = 1.0;
                    StrokeDashArray = null;
                    break;
                case XLBorderStyleValues.Thick:
                    StrokeThickness = 3.0;
                    StrokeDashArray = null;
                    break;
                // Any style not listed above falls back to a thin solid line.
                default:
                    StrokeThickness = 1.0;
                    StrokeDashArray = null;
                    break;
            }
        }
    }
}
