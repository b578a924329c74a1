/*
 * Turns an integer rating into either a five-character star string or, when a numeric parameter is
 * given, a bool saying whether the star at that position is filled.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 星级评分转换器
    /// 将评分值(0-5)转换为星星字符串显示
    /// </summary>
    public class StarRatingConverter : IValueConverter
    {
        public static readonly StarRatingConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not int rating)
                return parameter == null ? "☆☆☆☆☆" : false;

            if (parameter != null && int.TryParse(parameter.ToString(), out int starPosition))
                return rating >= starPosition;

            // Ratings outside 0 to 5, such as -1 or 6, fall to the default and show all empty
            // stars.
            return rating switch
            {
                0 => "☆☆☆☆☆",
                1 => "★☆☆☆☆",
                2 => "★★☆☆☆",
                3 => "★★★☆☆",
                4 => "★★★★☆",
                5 => "★★★★★",
                _ => "☆☆☆☆☆"
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
