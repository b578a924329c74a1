using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 布尔值转换为“是”/“否”
    /// </summary>
    public class BoolToYesNoConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is bool b && b ? "是" : "否";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("BoolToYesNoConverter is a one-way converter.");
        }
    }
}
