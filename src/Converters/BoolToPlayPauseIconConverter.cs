using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Converters
{
    /// <summary>
    /// 播放状态到播放/暂停图标转换器
    /// </summary>
    public class BoolToPlayPauseIconConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // While playing the button offers pause; anything that is not true shows play, the same
            // glyphs the player's play/pause button uses.
            return value is bool isPlaying && isPlaying ? "⏸" : "▶";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("BoolToPlayPauseIconConverter is a one-way converter.");
        }
    }
}
