using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 整数大于参数时返回 true（用于 IsEnabled）
    /// </summary>
    public class IntGreaterThanConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A missing or non-numeric parameter compares against 0.
            int.TryParse(parameter?.ToString(), out var threshold);
            return value is int number && number > threshold;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("IntGreaterThanConverter is a one-way converter.");
        }
    }

    /// <summary>
    /// 整数大于参数时可见（返回 bool，绑定到 IsVisible）
    /// </summary>
    public class IntGreaterThanToVisibilityConverter : IntGreaterThanConverter
    {
    }
}
