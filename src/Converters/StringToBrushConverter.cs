/*
 * Converts a color string into a SolidColorBrush for binding, falling back to gray for null, blank
 * or unreadable text, and turns a SolidColorBrush back into its color's string form.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Talrovik.Converters
{
    /// <summary>
    /// 将颜色字符串（如 #RRGGBB）转换为 SolidColorBrush
    /// </summary>
    public class StringToBrushConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is string str && !string.IsNullOrWhiteSpace(str))
            {
                try
                {
                    // Color.Parse throws on text it cannot read, so the catch turns bad input into
                    // the gray fallback instead of a binding error.
                    return new SolidColorBrush(Color.Parse(str));
                }
                catch
                {
                    return new SolidColorBrush(Colors.Gray);
                }
            }
            return new SolidColorBrush(Colors.Gray);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is SolidColorBrush brush)
            {
                // Anything other than a SolidColorBrush converts back to null.
                return brush.Color.ToString();
            }
            return null;
        }
    }
}
