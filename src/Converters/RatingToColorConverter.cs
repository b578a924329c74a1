/*
 * Colors one star of a rating display: the bound value is the rating and the parameter is that
 * star's position as a string, giving gold when the rating reaches the star and light gray
 * otherwise or on unusable input.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Talrovik.Converters
{
    /// <summary>
    /// 评分到颜色转换器
    /// 根据评分值返回对应的星星颜色
    /// </summary>
    public class RatingToColorConverter : IValueConverter
    {
        public static readonly RatingToColorConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not int rating || parameter is not string param)
                return new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));

            if (!int.TryParse(param, out int starPosition))
                return new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));

            // Example: rating 3 with parameter "3" gives gold, with "4" gives gray; a new brush is
            // created on each call.
            return rating >= starPosition
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00))
                : new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotImplementedException();
    }
}
