using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 是否为文件夹转换为图标字符
    /// </summary>
    public class BoolToFolderIconConverter : IValueConverter
    {
        public static readonly BoolToFolderIconConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Same glyphs as FileCategoryIconConverter: folder for true, file for anything else.
            return value is bool isDirectory && isDirectory ? "📁" : "📄";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("BoolToFolderIconConverter is a one-way converter.");
        }
    }
}
