using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 字符串非空时可见（返回 bool，绑定到 IsVisible）
    /// </summary>
    public class StringNotEmptyToVisibilityConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return !string.IsNullOrEmpty(value as string);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("StringNotEmptyToVisibilityConverter is a one-way converter.");
        }
    }
}
