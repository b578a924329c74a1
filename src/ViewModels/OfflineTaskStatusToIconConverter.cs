/*
 * Turns an OfflineTaskStatus into an emoji-plus-Chinese text label for Avalonia bindings, one way
 * only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Talrovik.Models;

namespace Talrovik.ViewModels
{
    public class OfflineTaskStatusToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or non-status input falls through to the unknown label.
            if (value is OfflineTaskStatus status)
            {
                // The discard arm catches values outside the four named members, such as a cast
                // integer.
                return status switch
                {
                    OfflineTaskStatus.Pending => "⏳ 等待中",
                    OfflineTaskStatus.Downloading => "⬇️ 下载中",
                    OfflineTaskStatus.Completed => "✅ 已完成",
                    OfflineTaskStatus.Failed => "❌ 失败",
                    _ => "❓ 未知"
                };
            }
            return "❓ 未知";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A two-way binding using this converter fails when writing back.
            throw new NotSupportedException("OfflineTaskStatusToIconConverter is a one-way converter.");
        }
    }
}
