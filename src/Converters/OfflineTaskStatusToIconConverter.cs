/*
 * Turns an offline task status into a short label with an emoji prefix for display. Four statuses
 * have labels of their own. Any other status value, or any input that is not a status, null
 * included, gets the unknown label.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Talrovik.Models;

namespace Talrovik.Converters
{
    /// <summary>
    /// 将OfflineTaskStatus枚举转换为对应的状态图标文本
    /// </summary>
    public class OfflineTaskStatusToIconConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is OfflineTaskStatus status)
            {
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

        /// <summary>
        /// One-way only; any call throws instead of parsing a label back into a status.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("OfflineTaskStatusToIconConverter is a one-way converter.");
        }
    }
}
