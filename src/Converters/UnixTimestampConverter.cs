/*
 * Formats a Unix timestamp in seconds as local time text. Long, int and numeric strings are
 * treated as timestamps, while strings holding both '-' and ':' pass through as already formatted,
 * and other types or non-numeric strings come back as their own text. The parameter is a DateTime
 * format string, defaulting to yyyy-MM-dd HH:mm, or "smart" for day labels relative to today.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// Unix时间戳转换器 - 将Unix时间戳转换为本地时间字符串
    /// </summary>
    public class UnixTimestampConverter : IValueConverter
    {
        public static readonly UnixTimestampConverter Instance = new UnixTimestampConverter();

        /// <summary>
        /// 将Unix时间戳转换为本地时间
        /// </summary>
        /// <param name="value">Unix时间戳(long类型,秒级)</param>
        /// <param name="targetType">目标类型</param>
        /// <param name="parameter">格式参数,默认为 yyyy-MM-dd HH:mm</param>
        /// <param name="culture">区域信息</param>
        /// <returns>格式化后的时间字符串</returns>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null gives empty text rather than a date or "0".
            if (value == null)
                return string.Empty;

            // 支持多种时间戳类型
            long timestamp = 0;

            // 尝试转换为long
            if (value is long longValue)
            {
                timestamp = longValue;
            }
            else if (value is int intValue)
            {
                timestamp = intValue;
            }
            else if (value is string strValue)
            {
                // 尝试解析字符串
                if (strValue.Contains("-") && strValue.Contains(":"))
                {
                    // 已经是日期时间字符串,直接返回
                    return strValue;
                }
                else if (!long.TryParse(strValue, out timestamp))
                {
                    return strValue;
                }
            }
            else
            {
                // Types other than long, int and string, such as double or DateTime, are not
                // converted and are shown through ToString.
                return value.ToString() ?? string.Empty;
            }

            // 如果时间戳为0或负数,返回空字符串
            if (timestamp <= 0)
                return string.Empty;

            // FromUnixTimeSeconds throws for seconds past year 9999, and the catch then returns
            // the raw value's text.
            try
            {
                // 将Unix时间戳(秒)转换为DateTime
                DateTime dateTime = DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;

                // 获取格式参数
                string format = parameter as string ?? "yyyy-MM-dd HH:mm";

                // 支持特殊格式
                if (format == "smart")
                {
                    // Example: a time today at 14:05 shows as 今天 14:05, yesterday as 昨天 14:05,
                    // earlier this year as 03-12 14:05, and older times with the year.
                    DateTime now = DateTime.Now;
                    if (dateTime.Date == now.Date)
                        return $"今天 {dateTime:HH:mm}";
                    else if (dateTime.Date == now.Date.AddDays(-1))
                        return $"昨天 {dateTime:HH:mm}";
                    else if (dateTime.Year == now.Year)
                        return dateTime.ToString("MM-dd HH:mm");
                    else
                        return dateTime.ToString("yyyy-MM-dd HH:mm");
                }

                // An invalid custom format makes ToString throw, which falls to the catch below.
                return dateTime.ToString(format);
            }
            catch
            {
                return value.ToString() ?? string.Empty;
            }
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
