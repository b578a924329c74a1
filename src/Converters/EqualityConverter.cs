using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 值与参数相等时返回 true（按字符串比较，适用于 int 下标、枚举名和字符串）
    /// </summary>
    public class EqualityConverter : IValueConverter
    {
        public static readonly EqualityConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // ConverterParameter arrives as text ("0", "Running", "QRCode"), so both sides are
            // compared by their string form.
            return string.Equals(value?.ToString(), parameter?.ToString());
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("EqualityConverter is a one-way converter.");
        }
    }

    /// <summary>
    /// 值与参数不相等时返回 true
    /// </summary>
    public class InverseEqualityConverter : IValueConverter
    {
        public static readonly InverseEqualityConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return !string.Equals(value?.ToString(), parameter?.ToString());
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("InverseEqualityConverter is a one-way converter.");
        }
    }
}
