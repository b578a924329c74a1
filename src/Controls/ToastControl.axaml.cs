/*
 * Shows a short message that fades in, stays for a given number of seconds, then fades out.
 * ShowAsync sets the text, picks background and text brushes from the notification type, and then
 * awaits FadeInAsync, the hold delay and FadeOutAsync in that order. The control starts fully
 * transparent. If either named part is not found in the XAML, ShowAsync returns at once and
 * nothing is shown.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Talrovik.Services;

namespace Talrovik.Controls;

/// <summary>
/// Toast通知控件
/// </summary>
public partial class ToastControl : UserControl
{
    /// <summary>
    /// Filled by InitializeComponent from the named XAML elements; if either lookup fails it stays
    /// null and ShowAsync returns early.
    /// </summary>
    private Border? _toastBorder;
    private TextBlock? _messageText;
    
    // 颜色定义
    private static readonly Color InfoColor = Color.Parse("#E60078D6"); // 蓝色，90%透明度
    private static readonly Color SuccessColor = Color.Parse("#E600B04F"); // 绿色，90%透明度
    private static readonly Color WarningColor = Color.Parse("#E6FFBF00"); // 橙色，90%透明度
    private static readonly Color ErrorColor = Color.Parse("#E6D9544F"); // 红色，90%透明度

    public ToastControl()
    {
        InitializeComponent();
        // Starts invisible so nothing shows before FadeInAsync runs.
        Opacity = 0;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        _toastBorder = this.FindControl<Border>("ToastBorder");
        _messageText = this.FindControl<TextBlock>("MessageText");
    }

    /// <summary>
    /// 显示Toast消息
    /// </summary>
    public async Task ShowAsync(string message, NotificationType type, double duration)
    {
        if (_toastBorder == null || _messageText == null)
            return;

        // 设置文本
        _messageText.Text = message;

        // 根据类型设置颜色
        var (backgroundColor, textColor) = GetColors(type);
        // A new brush is made on each call, so calling ShowAsync again restyles the same control.
        _toastBorder.Background = new SolidColorBrush(backgroundColor);
        _messageText.Foreground = new SolidColorBrush(textColor);

        // 淡入动画
        await FadeInAsync();

        // 停留时间
        await Task.Delay(TimeSpan.FromSeconds(duration));

        // 淡出动画
        await FadeOutAsync();
    }

    /// <summary>
    /// 获取类型对应的颜色
    /// </summary>
    private (Color background, Color text) GetColors(NotificationType type)
    {
        // Warning is the only type with black text, set on the yellow-orange background; any other
        // enum value falls back to the Info colors.
        return type switch
        {
            NotificationType.Info => (InfoColor, Colors.White),
            NotificationType.Success => (SuccessColor, Colors.White),
            NotificationType.Warning => (WarningColor, Colors.Black),
            NotificationType.Error => (ErrorColor, Colors.White),
            _ => (InfoColor, Colors.White)
        };
    }

    /// <summary>
    /// 淡入动画
    /// </summary>
    private async Task FadeInAsync()
    {
        var animation = new Animation
        {
            Duration = TimeSpan.FromSeconds(0.3),
            Easing = new CubicEaseOut(),
            // Keeps the final opacity once the run ends; without it the toast falls back to the
            // 0 set in the constructor and vanishes during the hold.
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, 0.0) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, 1.0) } }
            }
        };

        // Finishes after the 0.3-second run, so with a 2-second duration the toast is visible for
        // about 2.6 seconds in total.
        await animation.RunAsync(this);
    }

    /// <summary>
    /// 淡出动画
    /// </summary>
    private async Task FadeOutAsync()
    {
        // Forward fill keeps opacity at 0 after the fade, so the control stays invisible until the
        // next ShowAsync call.
        var animation = new Animation
        {
            Duration = TimeSpan.FromSeconds(0.3),
            Easing = new CubicEaseIn(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, 1.0) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, 0.0) } }
            }
        };

        await animation.RunAsync(this);
    }
}
