using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LanvoRo.ValueConverter.MainWindowConverters
{
    /// <summary>
    /// Draws the dotted guide line of a picker tree: as a value converter it tells whether a tree
    /// was found (ShowLines); as a multi-value converter ("Pos": canvas, line, item) it gives the
    /// line's height, from its top to the bottom of the canvas, or 0 when lines are off.
    /// </summary>
    public class TreeViewLineConverter : IValueConverter, IMultiValueConverter
    {
        public static readonly DependencyProperty ShowLinesProperty = DependencyProperty.RegisterAttached(
            "ShowLines", typeof(bool), typeof(TreeViewLineConverter), new PropertyMetadata(false));

        public static bool GetShowLines(DependencyObject element) => (bool)element.GetValue(ShowLinesProperty);

        public static void SetShowLines(DependencyObject element, bool value) => element.SetValue(ShowLinesProperty, value);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is TreeView;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2 || !(values[0] is Canvas canvas) || !(values[1] is UIElement line) || !GetShowLines(line))
                return 0.0;
            double top = Canvas.GetTop(line);
            return Math.Max(0.0, canvas.ActualHeight - (double.IsNaN(top) ? 0.0 : top));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => null;
    }
}
