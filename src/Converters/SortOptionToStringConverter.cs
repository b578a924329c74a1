using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Talrovik.Models;

namespace Talrovik.Converters
{
    /// <summary>
    /// 视频架排序选项转换为显示名称
    /// </summary>
    public class SortOptionToStringConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is VideoShelfSortOption option ? option.GetDisplayName() : value?.ToString();
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("SortOptionToStringConverter is a one-way converter.");
        }
    }
}
