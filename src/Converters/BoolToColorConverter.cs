/*
 * Turns a bool into either a bool that may be flipped or a brush colour for XAML bindings. Neither
 * converter keeps any state, and BoolToColorConverter exposes one shared Instance for use from
 * markup.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Talrovik.Converters
{
    /// <summary>
    /// bool到Visibility转换器
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not a boxed true, null included, counts as false before the optional
        /// flip; e.g. value true with parameter "inverse" (case is ignored) yields false.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool visible = value is bool b && b;

            // 支持反向参数 "Inverse"
            if (parameter is string p && p.Equals("Inverse", StringComparison.OrdinalIgnoreCase))
                visible = !visible;

            return visible;
        }

        /// <summary>
        /// Mirrors Convert exactly, so a two-way binding round-trips, because applying the same
        /// flip twice restores the original value.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool visible = value is bool b && b;

            if (parameter is string p && p.Equals("Inverse", StringComparison.OrdinalIgnoreCase))
                visible = !visible;

            return visible;
        }
    }

    /// <summary>
    /// 布尔值到颜色转换器
    /// 支持自定义颜色映射，格式: "trueColor|falseColor"
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        public static readonly BoolToColorConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isOnline)
            {
                var colorString = parameter as string;
                // Split is reached only when a '|' exists, so parts has at least two entries and
                // any segments after the second are ignored; e.g. "#00FF00|#FF0000" with value
                // false picks "#FF0000".
                if (colorString != null && colorString.Contains("|"))
                {
                    var parts = colorString.Split('|');
                    var trueColor = parts[0].Trim();
                    var falseColor = parts[1].Trim();
                    var colorValue = isOnline ? trueColor : falseColor;

                    // 支持十六进制颜色值
                    if (colorValue.StartsWith("#"))
                    {
                        return new SolidColorBrush(Color.Parse(colorValue));
                    }
                }

                // Fallback when there is no parameter, no '|', or the chosen entry does not start
                // with '#', such as a colour name.
                return isOnline
                    ? new SolidColorBrush(Color.FromRgb(0, 128, 0))        // 绿色
                    : new SolidColorBrush(Color.FromRgb(255, 0, 0));       // 红色
            }

            // Any non-bool value, null included, maps to gray.
            return new SolidColorBrush(Colors.Gray);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("BoolToColorConverter is a one-way converter.");
        }
    }
}
