/*
 * Code-behind for the audio player window: it turns keyboard shortcuts and pointer presses on the
 * position slider into commands on the AudioPlayerViewModel held in DataContext. It remembers the
 * current view model in a field, so the upgrade-required event is subscribed on one view model at
 * a time, and drops that subscription when the window closes. When the event fires, a dialog is
 * posted to the UI thread; confirming it closes the window and asks the main window's view model
 * to navigate to the Life module. On close, playback is stopped, settings are saved and close info
 * is reported, with exceptions swallowed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Talrovik.ViewModels;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using System.Linq;

namespace Talrovik.Views;

/// <summary>
/// 音频播放器窗口
/// </summary>
public partial class AudioPlayerWindow : Window
{
    /// <summary>
    /// ViewModel属性，方便访问
    /// </summary>
    public AudioPlayerViewModel? ViewModel => DataContext as AudioPlayerViewModel;

    /// <summary>
    /// True when both values are the same non-null item: marks the playing track in the playlist.
    /// </summary>
    public static readonly IMultiValueConverter IsSameItem =
        new FuncMultiValueConverter<object?, bool>(values => values.ToList() is [{ } item, var current] && ReferenceEquals(item, current));

    public AudioPlayerWindow()
    {
        // This must run before FindControl, because loading the XAML is what creates
        // PositionSlider; called earlier, the lookup would find nothing.
        InitializeComponent();

        // 绑定键盘事件
        KeyDown += OnKeyDown;

        // 绑定窗口关闭事件
        Closing += OnClosing;

        // 绑定时间轴滑块的拖拽事件
        var positionSlider = this.FindControl<Slider>("PositionSlider");
        // If the XAML has no control named PositionSlider, dragging still works, but seeking is
        // not bracketed by the begin and end commands.
        if (positionSlider != null)
        {
            // Tunnel routing lets the window see the press and release on their way down to the
            // slider, before the slider's own handling can mark them handled and stop a bubbling
            // handler from firing.
            positionSlider.AddHandler(PointerPressedEvent, OnSliderPointerPressed, RoutingStrategies.Tunnel);
            positionSlider.AddHandler(PointerReleasedEvent, OnSliderPointerReleased, RoutingStrategies.Tunnel);
        }

        // 监听DataContext变化，订阅VipUpgradeRequired事件
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// 保存之前订阅VipUpgradeRequired的ViewModel引用
    /// </summary>
    private AudioPlayerViewModel? _previousViewModel;

    /// <summary>
    /// DataContext变化时，订阅VipUpgradeRequired事件
    /// </summary>
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // 取消订阅旧ViewModel
        if (_previousViewModel != null)
        {
            // The old view model is released first, so replacing DataContext leaves no stale
            // handler that could open a dialog for a view model this window no longer shows.
            _previousViewModel.VipUpgradeRequired -= OnVipUpgradeRequired;
        }

        // 保存新ViewModel引用并订阅
        _previousViewModel = ViewModel;
        // If the new DataContext is not an AudioPlayerViewModel, the field becomes null and
        // nothing is subscribed.
        if (ViewModel != null)
        {
            ViewModel.VipUpgradeRequired += OnVipUpgradeRequired;
        }
    }

    /// <summary>
    /// VIP升级事件处理（显示对话框并关闭当前播放器）
    /// </summary>
    private void OnVipUpgradeRequired(object? sender, System.EventArgs e)
    {
        // 在UI线程执行
        Dispatcher.UIThread.Post(async () =>
        {
            // The posted async lambda has no caller to report to, so any failure in the dialog or
            // in navigation is caught here and dropped.
            try
            {
                // 显示对话框
                var box = MessageBoxManager.GetMessageBoxStandard(
                    "需要升级VIP",
                    "当前会员等级无法播放此音频文件（大于50MB需VIP会员），是否前往升级？",
                    ButtonEnum.OkCancel,
                    MsBox.Avalonia.Enums.Icon.Info,
                    WindowStartupLocation.CenterScreen);

                // The dialog is modal to this window, and the rest of the lambda waits for the
                // user's choice.
                var result = await box.ShowWindowDialogAsync(this);

                // 用户选择确定，关闭播放器并跳转到会员中心
                if (result == ButtonResult.Ok)
                {
                    // Closing here raises Closing, which unsubscribes and stops playback before
                    // the main window navigates.
                    Close();

                    // 获取主窗口的MainViewModel
                    if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    {
                        var mainWindow = desktop.MainWindow;
                        // Navigation happens only when the main window's DataContext is a
                        // MainViewModel; otherwise the player just closes.
                        if (mainWindow?.DataContext is MainViewModel mainViewModel)
                        {
                            // 跳转到会员中心（LifeHome）
                            mainViewModel.NavigateToModuleCommand.Execute(NavigationModule.Life);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // 忽略异常
            }
        });
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// 键盘事件处理
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel == null) return;

        // Keys are marked handled by default, so only the keys that fall to the default case reach
        // other handlers; Tab is consumed too, so it toggles the playlist instead of moving focus.
        var handled = true;

        switch (e.Key)
        {
            case Key.Space:
                // 播放/暂停
                ViewModel.PlayPauseCommand.Execute(null);
                break;

            case Key.Up:
                // 音量增加
                ViewModel.VolumeUpCommand.Execute(null);
                break;

            case Key.Down:
                // 音量减小
                ViewModel.VolumeDownCommand.Execute(null);
                break;

            case Key.Right:
                // 快进10秒
                ViewModel.SeekForwardCommand.Execute(null);
                break;

            case Key.Left:
                // 快退10秒
                ViewModel.SeekBackwardCommand.Execute(null);
                break;

            case Key.M:
                // 静音/取消静音
                ViewModel.ToggleMuteCommand.Execute(null);
                break;

            case Key.S:
                // 停止
                ViewModel.StopCommand.Execute(null);
                break;

            case Key.N:
                // 下一首
                ViewModel.PlayNextCommand.Execute(null);
                break;

            case Key.P:
                // 上一首
                ViewModel.PlayPreviousCommand.Execute(null);
                break;

            case Key.L:
                // 切换循环模式
                ViewModel.ToggleLoopModeCommand.Execute(null);
                break;

            case Key.Tab:
                // 播放列表显示/隐藏
                ViewModel.TogglePlaylistCommand.Execute(null);
                break;

            default:
                handled = false;
                break;
        }

        e.Handled = handled;
    }

    /// <summary>
    /// 滑块鼠标按下
    /// </summary>
    private void OnSliderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press starts a seek and the matching release ends it, so the two commands bracket each
        // drag of the slider.
        ViewModel?.BeginSeekCommand.Execute(null);
    }

    /// <summary>
    /// 滑块鼠标释放
    /// </summary>
    private void OnSliderPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ViewModel?.EndSeekCommand.Execute(null);
    }

    /// <summary>
    /// 窗口关闭事件处理
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // 取消订阅VipUpgradeRequired事件
        if (_previousViewModel != null)
        {
            _previousViewModel.VipUpgradeRequired -= OnVipUpgradeRequired;
            // Clearing the field keeps a repeated Closing from unsubscribing a view model that is
            // already released.
            _previousViewModel = null;
        }

        try
        {
            // Because this handler is async void, the window does not wait for the awaited calls;
            // closing goes on once the first await yields.
            if (ViewModel != null)
            {
                // Playback stops first, then settings are saved, then close info is reported; if
                // saving throws, the report is skipped.
                try
                {
                    // 停止播放
                    ViewModel.StopCommand.Execute(null);

                    // 保存播放设置
                    await ViewModel.SaveSettingsAsync();

                    // 上报关闭信息（时长和进度）
                    await ViewModel.ReportOnCloseAsync();
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
