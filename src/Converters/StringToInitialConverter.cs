using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 名称转换为首字母（默认头像显示）
    /// </summary>
    public class StringToInitialConverter : IValueConverter
    {
        public static readonly StringToInitialConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A null or blank name shows nothing.
            if (value is not string name || string.IsNullOrWhiteSpace(name))
                return string.Empty;

            return char.ToUpperInvariant(name.Trim()[0]).ToString();
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("StringToInitialConverter is a one-way converter.");
        }
    }
}
