/*
 * Marks the element for the current shelf view mode: the parameter names a VideoShelfViewMode
 * member, and the converter returns a blue brush when the bound mode equals it and a transparent
 * brush otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Talrovik.Models;

namespace Talrovik.Converters
{
    /// <summary>
    /// 视图模式到背景色转换器
    /// </summary>
    public class ViewModeToBackgroundConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is VideoShelfViewMode viewMode && parameter is string modeString)
            {
                // Enum.Parse is case-sensitive and throws on a name that is not a member, so the
                // parameter must match a member name exactly.
                var targetMode = Enum.Parse<VideoShelfViewMode>(modeString);
                return viewMode == targetMode
                    ? new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xFF))
                    : new SolidColorBrush(Colors.Transparent);
            }
            // A value of another type or a missing parameter gives transparent.
            return new SolidColorBrush(Colors.Transparent);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotImplementedException();
    }
}
