using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 布尔值到边框粗细转换器
    /// </summary>
    public class BoolToThicknessConverter : IValueConverter
    {
        public double TrueValue { get; set; }
        public double FalseValue { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Anything that is not a bool, including null, counts as false; the width is uniform
            // on all four sides.
            return new Thickness(value is bool b && b ? TrueValue : FalseValue);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("BoolToThicknessConverter is a one-way converter.");
        }
    }
}
