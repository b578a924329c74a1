/*
 * Plays a video through LibVLC inside a window whose whole visual tree is built in code, and keeps
 * a view model and the native player in step in both directions. The constructor starts a local
 * proxy service and wires keyboard, pointer and DataContext events. OnOpened admits one active
 * player window at a time through a static semaphore and flag, then creates LibVLC and the
 * MediaPlayer, starts the timers and loads the URL. View model property changes are pushed to the
 * player (play, pause, volume, seek, rate, full screen, audio track). A 500 ms timer and the
 * player's events push time, position, duration, errors and end of playback back, with
 * _isUpdatingPosition and _isDraggingSlider keeping the two directions from echoing seeks into
 * each other. OnClosing clears the fields and hands the player, media, LibVLC and proxy to a
 * background task that saves and reports progress, then disposes each with short timeouts.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Talrovik.Helpers;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using PlatformHelper = Talrovik.Helpers.PlatformHelper;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Talrovik.Converters;

namespace Talrovik.Views
{
    /// <summary>
    /// 115 视频播放器窗口（基于 LibVLCSharp）
    /// </summary>
    public partial class VideoPlayerWindow : Window
    {
        /// <summary>
        /// Native LibVLC instance created in InitializeMediaPlayer; every Media and the MediaPlayer
        /// are built on it, and OnClosing disposes it after both of them.
        /// </summary>
        private LibVLC? _libVLC;
        /// <summary>
        /// Player rendered by the VideoView; it is null before OnOpened and after OnClosing, which
        /// is why nearly every handler checks it first.
        /// </summary>
        private MediaPlayer? _mediaPlayer;
        /// <summary>
        /// Media currently attached to the player; each load disposes the previous one before
        /// creating the next, so only one is held at a time.
        /// </summary>
        private Media? _currentMedia;

        /// <summary>
        /// Null whenever the DataContext is not a VideoPlayerViewModel, so handlers either return
        /// early or use null-conditional access.
        /// </summary>
        public VideoPlayerViewModel? ViewModel => DataContext as VideoPlayerViewModel;
        /// <summary>
        /// Admits one LoadMediaAsync at a time, so two quick VideoUrl changes cannot build and
        /// attach media concurrently; the synchronous LoadMedia does not take it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _mediaLoadLock = new(1, 1);
        /// <summary>
        /// Ticks every 500 ms; it is started by the player's Playing event and stopped on pause,
        /// end of media and close.
        /// </summary>
        private DispatcherTimer? _positionTimer;

        
        // ========== 控制栏自动隐藏定时器（鼠标移动显示，3秒后消失） ==========
        private DispatcherTimer? _controlsHideTimer;
        /// <summary>
        /// Milliseconds of idle input before OnControlsHideTimerTick hides the controls; every Stop
        /// followed by Start restarts this full interval, which is how input resets the countdown.
        /// </summary>
        private const int CONTROLS_HIDE_DELAY = 3000; // 3秒无操作后隐藏
        // ==================================================
        
        private readonly IApiService _apiService;
        private readonly IAuthService _authService;
        /// <summary>
        /// Proxy that media URLs are routed through while it runs; nullable because OnClosing
        /// clears it before stopping it in the background.
        /// </summary>
        private VideoProxyService? _videoProxyService;
        /// <summary>
        /// True only while the window itself writes Position into the view model (timer tick,
        /// slider release), so OnViewModelPropertyChanged can tell those writes from ones that must
        /// move the player.
        /// </summary>
        private bool _isUpdatingPosition = false;
        /// <summary>
        /// True from pointer press to release on the progress bar; while set, view model Position
        /// changes and timer updates leave the bar alone so the fill follows the pointer.
        /// </summary>
        private bool _isDraggingSlider = false;
        /// <summary>
        /// Fraction from 0 to 1 last computed by UpdateDragPreview; it reaches the player only when
        /// the pointer is released.
        /// </summary>
        private double _dragTargetPosition;
        /// <summary>
        /// Set by the first OnClosing so a repeated call goes straight to the base handler, and
        /// read by the timer tick so it stops touching the player.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Set once cleanup has been dispatched; the timer tick checks it together with _isClosing.
        /// </summary>
        private bool _resourcesDisposed = false;
        
        // ========== 防止重入标志（修复 issue3和issue5）==========
        private bool _isProcessingDefinitionChange = false;
        /// <summary>
        /// While set, a nested audio-track selection event returns at once; the definition flag
        /// above does the same for the definition list.
        /// </summary>
        private bool _isProcessingAudioTrackChange = false;
        // =========================================================
        
        public VideoPlayerWindow(IApiService apiService, IAuthService authService)
        {
            _apiService = apiService;
            _authService = authService;
            
            // 单例模式：允许新窗口创建，由窗口自己的 OnOpened 中检查实例状态
            // 初始化视频代理服务（捕获IApiService而不是apiClient，以支持401自动重试）
            var configService = App.GetService<IAppConfigService>();
            // Created before InitializeComponent; StartAsync is not awaited, so the load paths
            // check IsRunning and fall back to the direct URL while the proxy is not up.
            _videoProxyService = new VideoProxyService(apiService, configService);
            // ✅ 取消同步等待：避免在当前线程直接阻塞启动过程
            _ = _videoProxyService.StartAsync();
            
            // Builds the visual tree and registers control names in a NameScope, which every later
            // FindControl lookup depends on.
            InitializeComponent();
            
            // 添加键盘事件处理
            KeyDown += OnKeyDown;
            
            // 添加指针移动监听
            PointerMoved += OnPointerMoved;
            
            // 添加ViewModel属性变更监听
            DataContextChanged += OnDataContextChanged;
        }
        
        /// <summary>
        /// Each time a VideoPlayerViewModel is assigned, its property changes and seek requests are
        /// routed into this window.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                // Property changes are translated into player calls in OnViewModelPropertyChanged.
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
                // 监听用户主动拖拽进度条
                ViewModel.UserSeekRequested += OnUserSeekRequested;
            }
        }
        
        /// <summary>
        /// LibVLC's Position is a fraction of the media length from 0 to 1, so the view model's
        /// value is passed through unchanged; 0.25 on a 40-minute video jumps to the 10-minute
        /// mark.
        /// </summary>
        private void OnUserSeekRequested(double position)
        {
            // 用户明确拖拽进度条，调用VLC.Position
            if (_mediaPlayer != null)
            {
                _mediaPlayer.Position = (float)position;
            }
        }
        
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each branch maps one view model property onto the player or the window; properties
            // not listed here are ignored.
            if (e.PropertyName == nameof(VideoPlayerViewModel.VideoUrl))
            {
                // Reload only once the player exists; before OnOpened the URL is picked up by
                // OnOpened's own LoadMedia call.
                if (!string.IsNullOrEmpty(ViewModel?.VideoUrl) && _mediaPlayer != null)
                {
                    // Not awaited; ReloadMediaSafelyAsync swallows its own exceptions so nothing
                    // escapes this event handler.
                    _ = ReloadMediaSafelyAsync();
                }
            }
            else if (e.PropertyName == nameof(VideoPlayerViewModel.IsPlaying))
            {
                if (_mediaPlayer != null)
                {
                    // IsPlaying is the single switch for play and pause, whether it was set by a
                    // command, LoadMedia or the end-of-media handler.
                    if (ViewModel!.IsPlaying)
                    {
                        // LibVLC keeps an ended input until it is stopped; Play alone would not
                        // start it again.
                        if (_mediaPlayer.State == VLCState.Ended)
                            _mediaPlayer.Stop();
                        _mediaPlayer.Play();
                    }
                    else
                        _mediaPlayer.Pause();
                }
            }
            else if (e.PropertyName == nameof(VideoPlayerViewModel.Volume))
            {
                if (_mediaPlayer != null)
                {
                    // The view model keeps volume from 0 to 1 (the slider's range) while LibVLC
                    // expects 0 to 100; 0.357 becomes 35 because the int cast truncates.
                    _mediaPlayer.Volume = (int)(ViewModel!.Volume * 100);
                }
            }
            else if (e.PropertyName == nameof(VideoPlayerViewModel.Position))
            {
                // 如果用户正在拖动进度条，忽略ViewModel的Position更新
                if (_isDraggingSlider)
                {
                    // While dragging, the bar shows the pointer's preview and the seek is applied
                    // on release instead.
                    return;
                }
                
                // 根据IsUserSeek标志判定是主动拖拽还是被动更新
                // IsUserSeek=false&&_isUpdatingPosition=true：播放器被动更新，不要调用VLC.Position
                // IsUserSeek=false&&_isUpdatingPosition=false：ViewModel内部更新，需要调用VLC.Position同步
                // IsUserSeek=true：用户拖拽事件，会由OnUserSeekRequested处理
                if (!_isUpdatingPosition || ViewModel?.IsUserSeek == true)
                {
                    // The 0.01 tolerance is 1% of the length, so values that already match up to
                    // float rounding cause no seek; a player at 0.500 and a view model at 0.505
                    // leaves playback alone.
                    if (_mediaPlayer != null && Math.Abs(_mediaPlayer.Position - (float)ViewModel.Position) > 0.01f)
                    {
                        _mediaPlayer.Position = (float)ViewModel.Position;
                    }
                }
            }
            else if (e.PropertyName == nameof(VideoPlayerViewModel.IsFullScreen))
            {
                // Full screen is driven only by the view model, so the F, F11 and Esc keys go
                // through its toggle command instead of setting WindowState directly.
                WindowState = ViewModel!.IsFullScreen ? WindowState.FullScreen : WindowState.Normal;
            }
            else if (e.PropertyName == nameof(VideoPlayerViewModel.PlaybackSpeed))
            {
                if (_mediaPlayer != null)
                {
                    // The rate is a multiplier, so 1.5 plays half again as fast and 1.0 is normal
                    // speed.
                    _mediaPlayer.SetRate((float)ViewModel!.PlaybackSpeed);
                }
            }
            else if (e.PropertyName == nameof(VideoPlayerViewModel.SelectedSubtitle) || 
                     e.PropertyName == nameof(VideoPlayerViewModel.IsSubtitleEnabled))
            {
                // Both the chosen subtitle and the on/off switch feed the same update.
                UpdateSubtitles();
            }
            else if (e.PropertyName == nameof(VideoPlayerViewModel.SelectedAudioTrack))
            {
                if (ViewModel?.SelectedAudioTrack != null)
                {
                    // The proxy is told the position of the selected track in
                    // AvailableAudioTracks; IndexOf returns -1 if that object is not in the list.
                    int trackIndex = ViewModel.AvailableAudioTracks.IndexOf(ViewModel.SelectedAudioTrack);
                    _videoProxyService?.SetAudioTrack(trackIndex);
                }
            }
        }
        
        /// <summary>
        /// Any key first reveals the controls and, while playing, restarts the hide countdown; then
        /// known keys are mapped to view model commands.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (ViewModel == null) return;
            
            // 【关键修复】: 作为一个全局拦截器，只要有按键按下，立刻确保底部控制栏显示。
            // 这解决了用户不知道可以用快捷键的问题，也让手动开关控制栏成为可能。
            if (!ViewModel.ControlsVisible)
            {
                ViewModel.ControlsVisible = true;
            }

            // 【关键修复】: 只要有键盘输入（主动控制），就刷新计时器。
            // 这样在播放状态下，盲操快捷键也能重置 3 秒折叠倒计时。
            if (_controlsHideTimer != null && ViewModel.IsPlaying)
            {
                _controlsHideTimer.Stop();
                _controlsHideTimer.Start();
            }

            // Starts as handled; only unmatched keys and a W without Ctrl clear it, so those keys
            // keep routing to other handlers.
            bool handled = true;
            // HasFlag also matches when other modifiers are held, so Ctrl+Shift+W still closes.
            var isCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);

            try
            {
                switch (e.Key)
                {
                    case Key.Space:
                        // Space toggles through the command, which flips IsPlaying and so reaches
                        // the player via OnViewModelPropertyChanged.
                        ViewModel.PlayPauseCommand.Execute(null);
                        break;
                    case Key.S:
                        ViewModel.StopCommand.Execute(null);
                        break;
                    case Key.Up:
                        ViewModel.VolumeUpCommand.Execute(null);
                        break;
                    case Key.Down:
                        ViewModel.VolumeDownCommand.Execute(null);
                        break;
                    case Key.M:
                        ViewModel.ToggleMuteCommand.Execute(null);
                        break;
                    case Key.Left:
                        ViewModel.SeekBackwardCommand.Execute(null);
                        break;
                    case Key.Right:
                        ViewModel.SeekForwardCommand.Execute(null);
                        break;
                    case Key.F11:
                    case Key.F:
                        ViewModel.ToggleFullScreenCommand.Execute(null);
                        break;
                    // Esc leaves full screen first; only a second Esc in a normal window closes
                    // it.
                    case Key.Escape:
                        // Esc 等同于：如果是全屏就退出全屏，否则关闭窗口
                        if (ViewModel.IsFullScreen)
                            ViewModel.ToggleFullScreenCommand.Execute(null);
                        else
                            Close();
                        break;
                    case Key.W:
                        // Ctrl+W closes the window; a plain W is left unhandled.
                        if (isCtrl)
                        {
                            Close();
                        }
                        else handled = false;
                        break;
                    default:
                        handled = false;
                        break;
                }
            }
            catch (Exception)
            {
                // 键快捷处理不应该导致应用崩溃
                handled = true;
            }
            
            // A command that throws still marks the key handled through the catch above.
            e.Handled = handled;
        }
        
        /// <summary>
        /// Presses in the bottom fifth of the window count as the controls area and change nothing;
        /// elsewhere they toggle the controls. With a 768-pixel-high window, presses at Y 614.4 or
        /// below the top edge's distance of that are ignored.
        /// </summary>
        private void WindowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetPosition(this);
            // Bounds.Height is zero before layout, which would make every point count as the
            // controls area.
            if (Bounds.Height > 0)
            {
                bool isControlBarArea = point.Y >= Bounds.Height * 0.8;
                if (!isControlBarArea)
                {
                    ToggleControlsVisibility();
                }
            }
        }

        /// <summary>
        /// Registered in OnOpened with handled events included, so it still fires when an inner
        /// control has handled the move; it repeats the reveal-and-restart logic of OnPointerMoved.
        /// </summary>
        private void WindowPointerMoved(object? sender, PointerEventArgs e)
        {
            if (ViewModel != null)
            {
                // 如果控件当前处于隐藏状态，且用户想动，就把它拉起来
                // 否则根本没法唤醒进度条
                if (!ViewModel.ControlsVisible)
                {
                    ViewModel.ControlsVisible = true;
                }

                if (_controlsHideTimer != null && ViewModel.IsPlaying)
                {
                    _controlsHideTimer.Stop();
                    _controlsHideTimer.Start();
                }
            }
        }

                /// <summary>
                /// Attached to the window, the video view and the transparent overlay; the
                /// countdown restarts only while playing, so paused video keeps its controls shown
                /// until toggled off.
                /// </summary>
                private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (ViewModel != null)
            {
                if (!ViewModel.ControlsVisible)
                {
                    ViewModel.ControlsVisible = true;
                }

                if (_controlsHideTimer != null && ViewModel.IsPlaying)
                {
                    _controlsHideTimer.Stop();
                    _controlsHideTimer.Start();
                }
            }
        }
        
        /// <summary>
        /// Sets the controls visible instead of toggling, so a second press on the button cannot
        /// hide them again.
        /// </summary>
        private void OnShowControlsButtonClick(object? sender, PointerPressedEventArgs e)
        {
            // 先标记事件已处理
            e.Handled = true;

            if (ViewModel != null)
            {
                // 锁定控件可见性而不切换，让我们保证永远出现正确状态
                ViewModel.ControlsVisible = true;

                // 重启倒计时：如果在播放中摸了显示条，再给他 3 秒看时间
                if (_controlsHideTimer != null && ViewModel.IsPlaying)
                {
                    _controlsHideTimer.Stop();
                    _controlsHideTimer.Start();
                }
            }
        }
        
        /// <summary>
        /// Marking the event handled keeps WindowPointerPressed, registered without handled events,
        /// from toggling a second time and undoing this toggle.
        /// </summary>
        private void OnVideoAreaPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            e.Handled = true;  // 🌟 拒绝触发冒泡给引擎或者顶层的底框
            ToggleControlsVisibility();
        }

        /// <summary>
        /// 手动切换控制条和按钮的显示/隐藏状态（用于点击视频区域）
        /// </summary>
        private void OnVideoAreaTapped(object? sender, TappedEventArgs e)
        {
            // Handled here so the tap does not route further up the tree.
            e.Handled = true;
            ToggleControlsVisibility();
        }

        /// <summary>
        /// 双态开合：倒三角隐藏 <-> 正三角显示。
        /// </summary>
        private void ToggleControlsVisibility()
        {
            // Flips ControlsVisible; showing starts a fresh countdown whatever the play state, and
            // hiding stops it, since OnControlsHideTimerTick only hides while playing.
            if (ViewModel != null)
            {
                bool isVisible = ViewModel.ControlsVisible;
                
                if (!isVisible)
                {
                    ViewModel.ControlsVisible = true;
                }
                else
                {
                    ViewModel.ControlsVisible = false;
                }
                
                if (ViewModel.ControlsVisible)
                {
                    // Stop before Start makes a running timer begin its full interval again
                    // instead of keeping its remaining time.
                    _controlsHideTimer?.Stop();
                    _controlsHideTimer?.Start();
                }
                else
                {
                    _controlsHideTimer?.Stop();
                }
            }
        }
        
        /// <summary>
        /// 控件自动隐藏定时器触发
        /// </summary>
        private void OnControlsHideTimerTick(object? sender, EventArgs e)
        {
            // Stopping at each tick makes the timer fire once per restart; if the video is paused
            // at that moment, the controls stay visible until the next input restarts the timer.
            _controlsHideTimer?.Stop();
            // 仅当正在播放时才自动隐藏
            if (ViewModel != null && ViewModel.IsPlaying)
            {
                ViewModel.ControlsVisible = false;
            }
        }
        
        /// <summary>
        /// Runs after the window is shown; the instance gate comes first, then handlers, the player
        /// and timers, and finally the initial load.
        /// </summary>
        protected override async void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            
            // 使用原子性检查，确保同一时间只有一个播放器窗口在活动
            await _instanceLock.WaitAsync();
            try
            {
                // 如果有其他实例正在活动，等待它关闭（最多重试5次）
                if (_isInstanceActive)
                {
                    // While another window is still marked active, the lock is released for 100 ms
                    // per round so that window can finish closing; after at most five rounds,
                    // about 500 ms, this window claims the flag anyway.
                    for (int waitCount = 0; _isInstanceActive && waitCount < 5; waitCount++)
                    {
                        _instanceLock.Release();
                        await Task.Delay(100); // 等待100ms
                        await _instanceLock.WaitAsync();
                    }
                }
                
                // 标记本实例为活动状态
                _isInstanceActive = true;
            }
            finally
            {
                // The lock guards only the check-and-set of the flag; everything after runs
                // outside it.
                _instanceLock.Release();
            }
            
            // 添加全局指针事件监听（直接与冒泡路由；按下事件不含已处理的，移动事件包括已处理的）
            AddHandler(PointerPressedEvent, WindowPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            // Presses ignore events already handled by inner controls while moves include them, so
            // the video overlay's own toggle is not repeated but every move still revives the
            // controls.
            AddHandler(PointerMovedEvent, WindowPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            
            // The player is created before the timers and LoadMedia runs last, so when the Playing
            // event arrives the position timer exists to be started.
            InitializeMediaPlayer();
            
            _positionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)  // 统一为 500ms 刷新频率
            };
            // Position polling is kept separate from the hide timer; each has its own interval and
            // handler.
            _positionTimer.Tick += OnPositionTimerTick;
            
            // 初始化自动隐藏定时器
            _controlsHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(CONTROLS_HIDE_DELAY)
            };
            // Each tick hides the controls only when playing, and the timer stops itself on every
            // tick.
            _controlsHideTimer.Tick += OnControlsHideTimerTick;
            
            // 显式绑定 VideoView 的指针事件来捕获移动
            var videoView = this.FindControl<VideoView>("VideoView");
            // The native video surface may not pass pointer moves up to the window, so the handler
            // is attached to it as well.
            if (videoView != null)
            {
                videoView.PointerMoved += OnPointerMoved;
            }
            
            // Initial load; later URL changes go through OnViewModelPropertyChanged and
            // ReloadMediaSafelyAsync.
            if (!string.IsNullOrEmpty(ViewModel?.VideoUrl))
            {
                LoadMedia();
            }
        }

        /// <summary>
        /// Stops timers, pauses through the view model, clears every field, detaches the view and
        /// then disposes everything on a background task so the window can close without waiting
        /// for native teardown.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (_isClosing)
            {
                base.OnClosing(e);
                return;
            }

            // Set before anything else so the timer tick and a repeated close both see the window
            // as closing.
            _isClosing = true;

            _positionTimer?.Stop();
            _controlsHideTimer?.Stop();

            if (ViewModel != null)
            {
                // This reaches OnViewModelPropertyChanged synchronously, which pauses the player
                // while _mediaPlayer is still set; clearing the fields first would skip that
                // pause.
                ViewModel.IsPlaying = false;
            }

            // ✅ 改进：在后台线程异步清理资源，而不是同步等待
            var viewModel = ViewModel;
            // Local copies keep the objects reachable by the background task after the fields
            // below are cleared.
            var mediaPlayer = _mediaPlayer;
            var currentMedia = _currentMedia;
            var libVLC = _libVLC;
            var videoProxyService = _videoProxyService;
            
            // 立即清空引用，防止后续访问
            _mediaPlayer = null;
            _currentMedia = null;
            _libVLC = null;
            _videoProxyService = null;
            _positionTimer = null;
            _controlsHideTimer = null;
            
            // 快速停止播放器
            if (mediaPlayer != null)
            {
                // Stop runs on a worker and the UI thread waits at most 100 ms for it, so a slow
                // native stop delays closing by no more than that.
                try { Task.Run(() => { try { mediaPlayer.Stop(); } catch { } }).Wait(100); } catch (Exception) { }
            }
            
            // 立即从UI中断开连接
            try
            {
                // The view drops its reference to the player here, before the background task
                // disposes it.
                var vvControl = this.FindControl<VideoView>("VideoView");
                if (vvControl != null)
                {
                    vvControl.MediaPlayer = null;
                }
            }
            catch (Exception) { }

            // 标记实例为已关闭
            _isInstanceActive = false;

            // 在后台线程异步清理资源（允许 UI 立即更新）
            _ = Task.Run(async () =>
            {
                // Progress is saved and the close reported first, while the view model still holds
                // the last position.
                if (viewModel != null)
                {
                    try { await viewModel.SavePlaybackPositionAsync(); } catch (Exception) { }
                    try { await viewModel.ReportOnCloseAsync(); } catch (Exception) { }
                }
                
                try
                {
                    // 清空媒体源
                    if (mediaPlayer != null)
                    {
                        // Teardown order is detach media, stop, dispose media, dispose player,
                        // dispose LibVLC, so each object is released before the instance it was
                        // created from.
                        try { mediaPlayer.Media = null; } catch { }
                    }
                    
                    // 停止播放器
                    if (mediaPlayer != null)
                    {
                        // Each native call races a 200 ms delay; on timeout the task moves on
                        // while the call keeps running on its worker.
                        await Task.WhenAny(
                            Task.Run(() => { try { mediaPlayer.Stop(); } catch { } }),
                            Task.Delay(200)
                        );
                    }
                    
                    // 释放媒体
                    if (currentMedia != null)
                    {
                        // Disposed after the player has stopped and no longer references it.
                        try { currentMedia.Dispose(); } catch { }
                    }
                    
                    // 释放播放器
                    if (mediaPlayer != null)
                    {
                        // The player goes before LibVLC because it was created from that instance.
                        await Task.WhenAny(
                            Task.Run(() => { try { mediaPlayer.Dispose(); } catch { } }),
                            Task.Delay(200)
                        );
                    }
                    
                    // 释放 LibVLC
                    if (libVLC != null)
                    {
                        // Released last among the LibVLC objects; the same 200 ms cap applies.
                        await Task.WhenAny(
                            Task.Run(() => { try { libVLC.Dispose(); } catch { } }),
                            Task.Delay(200)
                        );
                    }
                }
                catch (Exception) { }

                // 停止视频代理服务
                if (videoProxyService != null)
                {
                    // The proxy is stopped only after playback teardown, so the player is not cut
                    // off mid-stream while it is still stopping.
                    await Task.WhenAny(
                        Task.Run(() => { try { videoProxyService.Stop(); videoProxyService.Dispose(); } catch { } }),
                        Task.Delay(200)
                    );
                }
            });

            // From here the timer tick returns at once even if a queued tick still arrives.
            _resourcesDisposed = true;
            base.OnClosing(e);
        }
        
        /// <summary>
        /// Builds the LibVLC argument list per operating system, attaches a new player to the
        /// VideoView and registers the player events; any exception is shown as an error message
        /// instead of propagating.
        /// </summary>
        private void InitializeMediaPlayer()
        {
            try
            {
                // 初始化LibVLC，添加参数来修复macOS/Linux平台问题
                var vlcArgs = new System.Collections.Generic.List<string>();
                
                // 对于macOS和Linux，添加额外的参数
                if (System.OperatingSystem.IsMacOS())
                {
                    // Options are read when the LibVLC instance is created, so platform choices
                    // must be made before the constructor below runs.
                    vlcArgs.Add("--vout=macosx");
                    vlcArgs.Add("--no-video-title-show");
                }
                else if (System.OperatingSystem.IsLinux())
                {
                    vlcArgs.Add("--no-xlib");
                }
                
                // 添加缓冲相关的参数
                vlcArgs.Add("--http-reconnect");
                // network-caching is a buffer length in milliseconds, here 5 seconds; each Media
                // also sets it again as a per-media option.
                vlcArgs.Add("--network-caching=5000");
                vlcArgs.Add("--verbose=2");  // VLC调试输出
                
                // Everything below depends on this instance; if it throws, the catch reports the
                // error and _mediaPlayer stays null.
                _libVLC = new LibVLC(vlcArgs.ToArray());
                
                // 订阅原生引擎日志
                _libVLC.Log += (sender, e) =>
                {
                    _ = e.Level;
                };
                
                // The player exists even when the VideoView is not found, so playback state still
                // works without a surface.
                _mediaPlayer = new MediaPlayer(_libVLC);
                
                // 找到VideoView并设置MediaPlayer
                var vv = this.FindControl<VideoView>("VideoView");
                if (vv != null)
                {
                    // Assigning the player gives it the view's native surface to render into.
                    vv.MediaPlayer = _mediaPlayer;
                    
                    // 为字幕边框设置DataContext，使其能够访问其他属性
                    var subtitleBorder = this.FindControl<Avalonia.Controls.Border>("SubtitleBorder");
                    if (subtitleBorder != null)
                    {
                        // Set explicitly to the window's DataContext so the subtitle bindings
                        // resolve against the view model.
                        subtitleBorder.DataContext = DataContext;
                    }
                }
                
                // 设置播放状态变化监听
                _mediaPlayer.Playing += (sender, e) =>
                {
                    // Position polling runs only while the player reports Playing.
                    _positionTimer?.Start();
                    
                    // 🔧 关键修复：检查进度恢复/秒切需求
                    // 必须等待 Length 就绪且可寻址状态达成
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            bool shouldRestore = false;
                            double targetPosition = 0;
                            
                            // 在UI线程中检查待恢复状态
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                if (ViewModel != null)
                                {
                                    // PendingSeekPosition wins over HasRestoredPosition when both
                                    // are set.
                                    if (ViewModel.PendingSeekPosition.HasValue)
                                    {
                                        shouldRestore = true;
                                        targetPosition = ViewModel.PendingSeekPosition.Value;
                                    }
                                    else if (ViewModel.HasRestoredPosition)
                                    {
                                        // 兼容旧逻辑：如果没有设置PendingSeekPosition但HasRestoredPosition为true
                                        // 从ViewModel中获取保存的播放位置
                                        shouldRestore = true;
                                        // With only HasRestoredPosition set, the view model's
                                        // current Position is the fraction to restore.
                                        targetPosition = ViewModel.Position;
                                    }
                                }
                            });
                            
                            // 如果需要恢复播放位置
                            if (shouldRestore && _mediaPlayer != null)
                            {
                                // 🔧 关键：轮询等待 Length > 0 且 IsSeekable
                                // 最多等待 2 秒（20 × 100ms）
                                for (int retryCount = 0; retryCount < 20; retryCount++)
                                {
                                    // Polls up to 20 times with 100 ms pauses, about 2 seconds,
                                    // for a known length and a seekable stream; Length and
                                    // IsSeekable are read off the UI thread.
                                    if (_mediaPlayer.Length > 0 && _mediaPlayer.IsSeekable)
                                        break; // 已就绪
                                    
                                    await Task.Delay(100);
                                }
                                
                                // 确保播放器可寻址后才执行Seek操作
                                if (_mediaPlayer.Length > 0 && _mediaPlayer.IsSeekable)
                                {
                                    // The seek and the clearing of both flags happen together on
                                    // the UI thread, so the restore runs once; if the media never
                                    // becomes seekable, the flags stay and the next Playing event
                                    // tries again.
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        _mediaPlayer.Position = (float)targetPosition;
                                        
                                        // 清除待恢复状态
                                        if (ViewModel != null)
                                        {
                                            ViewModel.PendingSeekPosition = null;
                                            ViewModel.HasRestoredPosition = false;
                                        }
                                    });
                                }
                            }
                        }
                        catch (Exception) { }
                    });
                };
                
                // 设置播放暂停监听
                _mediaPlayer.Paused += (sender, e) =>
                {
                    // The timer stops on pause so the bar stays where playback stopped.
                    _positionTimer?.Stop();
                };
                
                // 设置播放结束监听
                _mediaPlayer.EndReached += (sender, e) =>
                {
                    _positionTimer?.Stop();
                    
                    // Posted to the UI thread; playback is marked stopped and reset before
                    // completion is reported and the next video is tried.
                    Dispatcher.UIThread.Post(async () =>
                    {
                        if (ViewModel != null)
                        {
                            ViewModel.IsPlaying = false;
                            // This write is not wrapped in _isUpdatingPosition, so it is sent to
                            // the player when it differs from the player's position by more than
                            // 0.01.
                            ViewModel.Position = 0;
                            
                            // 通知115云服务：视频播放完毕
                            await ViewModel.ReportPlaybackCompletionAsync();
                            
                            // 🔧 关键：VLC播放完毕后，尝试自动播放下一个视频
                            await ViewModel.AutoPlayNextVideoAsync();
                        }
                    });
                };
                
                // 时长监听：获取视频真实时长（在诸如直链/HLS/中转等流媒体场景下特别关键）
                _mediaPlayer.LengthChanged += (sender, e) =>
                {
                    // Lengths arrive in milliseconds and zero means not yet known, so it is
                    // skipped; 5,400,000 ms becomes a 1.5-hour duration.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (ViewModel != null && e.Length > 0)
                        {
                            ViewModel.UpdateDuration(TimeSpan.FromMilliseconds(e.Length));
                        }
                    });
                };
                
                // 错误监听：播放出错时提示用户并允许重试
                _mediaPlayer.EncounteredError += (sender, e) =>
                {
                    // Any player error leaves playback stopped with a retry offered; setting
                    // ErrorMessage also hides the VideoView through its binding.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (ViewModel != null)
                        {
                            ViewModel.ErrorMessage = "播放错误：无法播放此视频，请检查网络连接";
                            ViewModel.IsPlaying = false;
                            ViewModel.CanRetry = true; // 允许用户点击重试
                        }
                    });
                };
                
                // 媒体开启监听
                _mediaPlayer.Opening += (sender, e) =>
                {
                };

                // 缓冲进度监听
                _mediaPlayer.Buffering += (sender, e) =>
                {
                };
            }
            catch (Exception ex)
            {
                // 初始化失败时提示用户
                if (ViewModel != null)
                {
                    // Initialization failure is reported without offering a retry.
                    ViewModel.ErrorMessage = $"播放器初始化失败: {ex.Message}";
                }
            }
        }
        
        /// <summary>
        /// Synchronous load used by OnOpened; it replaces the current media, starts playback and
        /// marks the view model playing, without taking _mediaLoadLock.
        /// </summary>
        private void LoadMedia()
        {
            if (ViewModel == null || string.IsNullOrEmpty(ViewModel.VideoUrl)) return;
            
            try
            {
                var playUrl = ViewModel.VideoUrl;
                var cookie = _apiService.GetCookie();
                
                if (_mediaPlayer != null && _libVLC != null)
                {
                    // 释放之前的媒体资源
                    if (_currentMedia != null)
                    {
                        try
                        {
                            // On a failed dispose the reference is still dropped, so the broken
                            // media is not disposed again on the next load.
                            _currentMedia.Dispose();
                            _currentMedia = null;
                        }
                        catch (Exception)
                        {
                            _currentMedia = null;
                        }
                    }
                    
                    // 如果视频代理服务在运行，通过代理播放（支持音频轨道切换）
                    var mediaUrl = playUrl;
                    if (_videoProxyService != null && _videoProxyService.IsRunning)
                    {
                        // The proxy URL wraps the original; while the proxy is not running, the
                        // direct URL is played.
                        mediaUrl = _videoProxyService.GetProxyUrl(playUrl);
                    }
                    
                    // FromLocation makes LibVLC treat the string as a location to open instead of
                    // a file path.
                    var media = new Media(_libVLC, mediaUrl, FromType.FromLocation);
                    _currentMedia = media;
                    
                    // 设置HTTP请求头
                    var userAgent = PlatformHelper.GetUserAgent(App.GetService<IAppConfigService>().GetApplicationConfig().Version);
                    // Options starting with a colon apply to this media only, unlike the arguments
                    // given to the LibVLC instance.
                    media.AddOption($":http-user-agent={userAgent}");
                    media.AddOption(":http-referrer=https://115.com/");
                    
                    // 配置缓冲参数，增强HTTP链接播放稳定性
                    media.AddOption(":network-caching=5000");
                    media.AddOption(":live-caching=5000");
                    // Per-media caching and reconnect repeat the instance-wide arguments so they
                    // hold for this media whatever the defaults are.
                    media.AddOption(":http-reconnect");
                    
                    // Attaching the media before Play makes the player open the new source instead
                    // of the previous one.
                    _mediaPlayer.Media = media;
                    _mediaPlayer.Play();
                    // Keeps the view model's state in step with the Play call above.
                    ViewModel.IsPlaying = true;
                }
            }
            catch (Exception ex)
            {
                if (ViewModel != null)
                {
                    ViewModel.ErrorMessage = $"加载媒体失败: {ex.Message}";
                }
            }
        }
        
        /// <summary>
        /// Stops the current playback on a worker for at most 2 seconds, pauses 100 ms, then loads
        /// the new URL; any exception is swallowed.
        /// </summary>
        private async Task ReloadMediaSafelyAsync()
        {
            try
            {
                // 异步停止播放，设置超时时间防止永久阻塞
                var stopTask = Task.Run(() => { try { _mediaPlayer?.Stop(); } catch (Exception) { } });
                // On timeout the stop keeps running on its worker and loading proceeds regardless.
                var completedTask = await Task.WhenAny(stopTask, Task.Delay(2000));
                // 忽略超时情况，继续加载媒体
                _ = stopTask;
                
                // 给播放器一点时间进行资源清理，避免资源冲突
                await Task.Delay(100);
                
                // 加载新的媒体
                await LoadMediaAsync();
            }
            catch (Exception) { }
        }
        
        
        /// <summary>
        /// Asynchronous load used when VideoUrl changes: under _mediaLoadLock it builds and
        /// attaches the media on a worker, then calls Play on the UI thread.
        /// </summary>
        private async Task LoadMediaAsync()
        {
            if (ViewModel == null || string.IsNullOrEmpty(ViewModel.VideoUrl)) return;
            
            // Taken after the null checks, so the early return never holds the lock; the finally
            // releases it on every other path.
            await _mediaLoadLock.WaitAsync();
            try
            {
                var playUrl = ViewModel.VideoUrl;
                var cookie = _apiService.GetCookie();
                
                if (_mediaPlayer != null && _libVLC != null)
                {
                    // Disposing, creating and attaching media are native calls, so they run on the
                    // thread pool to keep the UI responsive.
                    await Task.Run(() =>
                    {
                        // 释放之前的媒体资源
                        if (_currentMedia != null)
                        {
                            try
                            {
                                _currentMedia.Dispose();
                                _currentMedia = null;
                            }
                            catch (Exception)
                            {
                                _currentMedia = null;
                            }
                        }
                        
                        // 使用视频代理服务播放（支持音频轨道切换）
                        var mediaUrl = playUrl;
                        if (_videoProxyService != null && _videoProxyService.IsRunning)
                        {
                            mediaUrl = _videoProxyService.GetProxyUrl(playUrl);
                        }
                        
                        // Built on _libVLC, which is only valid while the window is open; a close
                        // during this step lands in the catch below.
                        var media = new Media(_libVLC, mediaUrl, FromType.FromLocation);
                        _currentMedia = media;
                        
                        // 设置必要的HTTP请求头以确保视频正常播放
                        var userAgent = PlatformHelper.GetUserAgent(App.GetService<IAppConfigService>().GetApplicationConfig().Version);
                        media.AddOption($":http-user-agent={userAgent}");
                        media.AddOption(":http-referrer=https://115.com/");
                        
                        // 配置缓冲参数来增强HTTP链接播放稳定性
                        media.AddOption(":network-caching=5000");
                        media.AddOption(":live-caching=5000");
                        media.AddOption(":http-reconnect");
                        
                        // 设置媒体
                        _mediaPlayer.Media = media;
                    });
                    
                    // 显式在 UI 线程上触发播放，确保事件处理正常
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        try
                        {
                            // Play and the IsPlaying update run on the UI thread, where the view
                            // model's bindings and the player events are handled.
                            _mediaPlayer.Play();
                            if (ViewModel != null)
                            {
                                ViewModel.IsPlaying = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ViewModel != null)
                            {
                                ViewModel.ErrorMessage = $"播放失败: {ex.Message}";
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // 在UI线程上更新错误消息
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (ViewModel != null)
                    {
                        ViewModel.ErrorMessage = $"加载媒体失败: {ex.Message}";
                    }
                });
            }
            finally
            {
                // Released in finally so a failed load does not block later ones.
                _mediaLoadLock.Release();
            }
        }
        
        /// <summary>
        /// Copies the player's time, length, position and play state into the view model every 500
        /// ms, skipping the update while closing, before the length is known or while the user
        /// drags.
        /// </summary>
        private void OnPositionTimerTick(object? sender, EventArgs e)
        {
            if (_isClosing || _resourcesDisposed)
            {
                return;
            }
            
            try
            {
                var currentMediaPlayer = _mediaPlayer;
                var currentViewModel = ViewModel;
                
                if (currentMediaPlayer == null || currentViewModel == null)
                {
                    return;
                }
                
                // 检查播放器是否有效
                bool isPlaying;
                long length;
                long time;
                float position;
                
                try
                {
                    // All four values are read in one try, so a player disposed mid-read stops the
                    // timer instead of throwing out of the tick.
                    isPlaying = currentMediaPlayer.IsPlaying;
                    length = currentMediaPlayer.Length;
                    time = currentMediaPlayer.Time;
                    position = currentMediaPlayer.Position;
                }
                catch (ObjectDisposedException)
                {
                    _positionTimer?.Stop();
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                
                // 只在播放中且有有效数据时更新进度条
                if (isPlaying && length > 0)
                {
                    // Time is in milliseconds; 83,500 becomes 1:23.5 and subtitles are looked up
                    // at 83.5 seconds.
                    var currentTime = TimeSpan.FromMilliseconds(time);
                    currentViewModel.UpdateCurrentTime(currentTime);
                    
                    // 更新字幕
                    currentViewModel.UpdateSubtitleText(currentTime.TotalSeconds);
                    
                    // 更新进度条绑定的值（如果用户没有在拖动）
                    if (!_isDraggingSlider)
                    {
                        // Set around UpdatePosition so the resulting Position change is recognised
                        // as coming from the player and is not sent back as a seek, unless
                        // IsUserSeek is set.
                        _isUpdatingPosition = true;
                        try
                        {
                            // 只有当用户没有拖动时，才更新ViewModel的Position（会间接更新ProgressBar.Value）
                            currentViewModel.UpdatePosition(position);
                            
                            // 更新进度条宽度
                            UpdateProgressBarWidth(position);
                        }
                        finally
                        {
                            // Reset in finally so a throwing update cannot leave later view model
                            // changes ignored.
                            _isUpdatingPosition = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 在定时器回调中捕获异常不应该导致应用崩溃
            }
        }

        // ========== 关键事件处理（修复 issue3 和 issue5）==========
        
        private void OnDefinitionSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // 防止重入（修复 issue3）
            if (_isProcessingDefinitionChange)
            {
                return;
            }
            
            // 初始化时屏蔽事件（修复 issue5）
            if (ViewModel?.IsInitializingDefinitions == true)
            {
                return;
            }
            
            // 如果没有移除项，不是真正的切换
            if (e.RemovedItems.Count == 0)
            {
                return;
            }
            
            // Only the first added item is used, and only when it is a DefinitionItem.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is VideoPlayerViewModel.DefinitionItem definition)
            {
                // The flag covers the synchronous start of the command; the returned task is not
                // awaited.
                _isProcessingDefinitionChange = true;
                try
                {
                    // 使用异步命令触发清晰度切换（修复 issue3：使用 Command + 重入保护）
                    ViewModel?.SwitchDefinitionCommand.ExecuteAsync(definition);
                }
                finally
                {
                    _isProcessingDefinitionChange = false;
                }
            }
        }

        private void OnAudioTrackSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // 防止重入（修复 issue3）
            if (_isProcessingAudioTrackChange)
            {
                return;
            }
            
            // 初始化时屏蔽事件（修复 issue5）
            if (ViewModel?.IsInitializingAudioTracks == true)
            {
                return;
            }
            
            // 如果没有移除项，不是真正的切换
            if (e.RemovedItems.Count == 0)
            {
                return;
            }
            
            // Only the first added item is used, and only when it is a MultitrackInfo.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is MultitrackInfo audioTrack)
            {
                _isProcessingAudioTrackChange = true;
                try
                {
                    ViewModel?.SwitchAudioTrackCommand.ExecuteAsync(audioTrack);
                }
                finally
                {
                    _isProcessingAudioTrackChange = false;
                }
            }
        }
        
        private void OnPlaybackSpeedSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Speed changes have no re-entrancy or initialization guard, unlike the definition and
            // audio track handlers.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is VideoPlayerViewModel.PlaybackSpeedItem speedItem)
            {
                ViewModel?.ChangePlaybackSpeedCommand.Execute(speedItem);
            }
        }
        
        private void OnSubtitleSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is SubtitleInfo subtitle)
            {
                // The command's task is not awaited; the selection handler returns at once.
                ViewModel?.SelectSubtitleCommand.ExecuteAsync(subtitle);
            }
        }
        
        /// <summary>
        /// When subtitles are off or none is selected, SetSpu(-1) disables the player's subtitle
        /// track; otherwise the player's track is left as it is and text comes from
        /// UpdateSubtitleText on each timer tick.
        /// </summary>
        private void UpdateSubtitles()
        {
            if (_mediaPlayer == null || ViewModel == null) return;
            
            try
            {
                // 获取当前选中的字幕
                if (ViewModel.IsSubtitleEnabled && ViewModel.SelectedSubtitle != null)
                {
                    // 这里简化，使用内嵌字幕（需要视频本身支持）
                    if (_mediaPlayer.IsPlaying && !string.IsNullOrEmpty(ViewModel.SelectedSubtitle.Url))
                    {
                    }
                }
                else
                {
                    // 禁用字幕
                    _mediaPlayer.SetSpu(-1);
                }
            }
            catch (Exception) { }
        }

        // 进度条交互方法
        private void OnProgressBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Capturing the pointer keeps move and release events coming to the bar even when the
            // pointer leaves it during a drag.
            if (sender is Border progressBar)
            {
                // 捕获指针以确保在拖拽过程中持续接收事件
                e.Pointer.Capture(progressBar);
                _isDraggingSlider = true;
                e.Handled = true;
                
                // 显示拖拽圆圈
                var thumb = this.FindControl<Ellipse>("ProgressBarThumb");
                // The dragging class enlarges the thumb to 16 pixels through the style set in
                // InitializeComponent.
                if (thumb != null && !thumb.Classes.Contains("dragging"))
                {
                    thumb.Classes.Add("dragging");
                }
                
                // The press itself records a target, so a click without movement seeks to the
                // clicked point on release.
                UpdateDragPreview(progressBar, e);
            }
        }
        
        private void OnProgressBarPointerMoved(object? sender, PointerEventArgs e)
        {
            // Moves without a preceding press on the bar do nothing.
            if (!_isDraggingSlider) return;
            
            if (sender is Border progressBar)
            {
                e.Handled = true;
                UpdateDragPreview(progressBar, e);
            }
        }
        
        /// <summary>
        /// Applies the recorded target on release; the drag flag and capture are cleared first so
        /// the following Position write is not ignored by the drag check.
        /// </summary>
        private void OnProgressBarPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (sender is Border progressBar)
            {
                // 完全阻止事件传播
                e.Handled = true;
                
                // 隐藏拖拽圆圈
                var thumb = this.FindControl<Ellipse>("ProgressBarThumb");
                if (thumb != null)
                {
                    thumb.Classes.Remove("dragging");
                }
                
                // 保存当前拖拽位置
                var targetPosition = _dragTargetPosition;
                
                // 先清理状态
                _isDraggingSlider = false;
                e.Pointer.Capture(null);
                
                // 然后应用跳转到保存的目标位置
                if (_mediaPlayer != null)
                {
                    // The player seeks to the last previewed fraction, not to where the release
                    // event happened.
                    _mediaPlayer.Position = (float)targetPosition;
                    
                    // 同步更新ViewModel，让进度条保持在正确位置
                    if (ViewModel != null)
                    {
                        // Wrapped in _isUpdatingPosition so OnViewModelPropertyChanged does not
                        // seek a second time, unless IsUserSeek is set.
                        _isUpdatingPosition = true;
                        try
                        {
                            ViewModel.Position = targetPosition;
                        }
                        finally
                        {
                            _isUpdatingPosition = false;
                        }
                    }
                }
            }
        }
        
        private void OnProgressBarPointerEntered(object? sender, PointerEventArgs e)
        {
        }
        
        private void OnProgressBarPointerExited(object? sender, PointerEventArgs e)
        {
        }
        
        /// <summary>
        /// Converts the pointer's X into a fraction of the bar, clamped to 0..1: with a 600-pixel
        /// bar, X 150 gives 0.25 and X -20 gives 0; a 3,600,000 ms video then previews 900,000 ms,
        /// 15 minutes.
        /// </summary>
        private void UpdateDragPreview(Border progressBar, PointerEventArgs e)
        {
            // Without a player there is no length to preview against, so the bar does not follow
            // the pointer.
            if (_mediaPlayer == null) return;
            
            var position = e.GetPosition(progressBar);
            var actualWidth = progressBar.Bounds.Width;
            
            var maxWidth = actualWidth;
            var adjustedPosition = position.X;
            
            // 计算预览位置
            if (maxWidth > 0)
            {
                // 确保position不超过maxWidth，允许进度条填满到100%
                var previewPosition = Math.Clamp(adjustedPosition / maxWidth, 0.0, 1.0);
                _dragTargetPosition = previewPosition;
                
                // 更新进度条显示
                UpdateProgressBarWidth(previewPosition);
                
                // 注意：拖拽时不执行跳转，只在松开时跳转
                
                // 更新当前时间显示
                if (ViewModel != null && _mediaPlayer.Length > 0)
                {
                    var previewTime = TimeSpan.FromMilliseconds(_mediaPlayer.Length * previewPosition);
                    ViewModel.UpdateCurrentTime(previewTime);
                }
            }
        }
        
        /// <summary>
        /// Fill width is container width times position, and the thumb's left margin is that width
        /// minus 7, half the 14-pixel hover size, so its centre sits on the end of the fill: 600 ×
        /// 0.5 gives 300 and a margin of 293.
        /// </summary>
        private void UpdateProgressBarWidth(double position)
        {
            try
            {
                var progressBarFill = this.FindControl<Border>("ProgressBarFill");
                var progressBarContainer = this.FindControl<Border>("ProgressBarContainer");
                var thumb = this.FindControl<Ellipse>("ProgressBarThumb");
                
                if (progressBarFill != null && progressBarContainer != null)
                {
                    // 使用容器的实际宽度来计算进度条宽度
                    var containerWidth = progressBarContainer.Bounds.Width;
                    // Bounds are zero before layout, when the fill would otherwise be set to zero
                    // width.
                    if (containerWidth > 0)
                    {
                        var newWidth = containerWidth * position;
                        progressBarFill.Width = newWidth;
                        
                        // 同时更新拖拽圆圈位置
                        if (thumb != null)
                        {
                            thumb.Margin = new Thickness(newWidth - 7, 0, 0, 0);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 如果无法直接访问控件属性，不中断功能
            }
        }
        
        /// <summary>
        /// Splits at semicolons, trims each part and splits at the first equals sign only, matching
        /// the key UID exactly and case-sensitively; "a=1; UID=42=x" returns "42=x", and a missing
        /// key or empty cookie returns an empty string.
        /// </summary>
        private string ExtractUidFromCookie(string cookie)
        {
            if (string.IsNullOrEmpty(cookie)) return string.Empty;
            
            var parts = cookie.Split(';');
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                var kvp = trimmed.Split('=', 2);
                if (kvp.Length == 2 && kvp[0] == "UID")
                {
                    return kvp[1];
                }
            }
            return string.Empty;
        }
        
        /// <summary>
        /// Hands the video to the system's default player (SystemPlayerService downloads it first).
        /// </summary>
        private async void OnSystemPlayerClick(object? sender, RoutedEventArgs e)
        {
            // Returns without action when there is no current file node.
            if (ViewModel?.CurrentFileNode is not { } file)
            {
                return;
            }
            // Pausing first keeps both players from sounding at once.
            ViewModel.IsPlaying = false;
            // A false result is shown in a message box owned by this window.
            if (!await App.GetService<ISystemPlayerService>()!.OpenWithSystemPlayerAsync(file))
            {
                await MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard("提示", "无法用系统播放器打开此视频").ShowWindowDialogAsync(this);
            }
        }

        // 添加静态变量来跟踪播放器实例
        private static readonly SemaphoreSlim _instanceLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static, so the flag and the lock above are shared by every VideoPlayerWindow in the
        /// process; OnOpened sets the flag and OnClosing clears it.
        /// </summary>
        private static bool _isInstanceActive = false;

        /// <summary>
        /// Font fallback list for the transport symbols; a family later in the list is tried when
        /// an earlier one lacks the glyph.
        /// </summary>
        private const string SymbolFontFamily = "Segoe UI Symbol,Arial Unicode MS,Noto Sans";

        /// <summary>
        /// These fields are assigned in InitializeComponent; FindControl returns the same objects
        /// through the registered NameScope.
        /// </summary>
        private VideoView VideoView;
        private Border SubtitleBorder;
        private Grid TransparentOverlay;
        private Border ShowControlsButton;
        private Border ProgressBarContainer;
        private Border ProgressBarTrack;
        private Border ProgressBarFill;
        private Ellipse ProgressBarThumb;
        private ComboBox DefinitionComboBox;
        private ComboBox AudioTrackComboBox;

        /// <summary>
        /// Builds the window in code: progress-bar styles keyed by class, a layered video area, a
        /// playlist panel and a controls panel bound to ControlsVisible. In the video area later
        /// children draw above earlier ones: the VideoView, the loading overlay, the transparent
        /// overlay that takes clicks, the error overlay so its retry button stays clickable, then
        /// the show-controls button. The VideoView hides while ErrorMessage is set because its
        /// native surface would cover the overlays. Each named control is registered in a NameScope
        /// that is attached to the window, which is what lets FindControl find them.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            this.Bind(TitleProperty, new Binding("WindowTitle"));
            Width = 1024;
            Height = 768;
            MinWidth = 640;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new ImmutableSolidColorBrush(0xFF000000);
            // The player is black whatever the app's theme, so its controls take the dark variant
            // (with the light one their default text and backgrounds vanish on black).
            RequestedThemeVariant = ThemeVariant.Dark;

            Resources.Add("BoolToPlayPauseIconConverter", new BoolToPlayPauseIconConverter());
            Resources.Add("ProgressBarBackground", new ImmutableSolidColorBrush(2164260864u));
            Resources.Add("ProgressBarFillBrush", new ImmutableSolidColorBrush(4278442219u));
            Resources.Add("ProgressBarHoverFillBrush", new ImmutableSolidColorBrush(4278241535u));
            Resources.Add("ProgressBarThumbBrush", new ImmutableSolidColorBrush(uint.MaxValue));
            Resources.Add("ProgressBarThumbHoverBrush", new ImmutableSolidColorBrush(4278241535u));

            Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-container"))
            {
                Setters =
                {
                    new Setter(HeightProperty, 20d),
                    new Setter(CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-track"))
            {
                Setters =
                {
                    new Setter(HeightProperty, 4d),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x40FFFFFF)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                    new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = HeightProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() },
                    }),
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-container").Class(":pointerover").Descendant().OfType<Border>().Class("video-progress-track"))
            {
                Setters =
                {
                    new Setter(HeightProperty, 6d),
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-fill"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF00A6FF)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                    new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = HeightProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() },
                    }),
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-container").Class(":pointerover").Descendant().OfType<Border>().Class("video-progress-fill"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF00C8FF)),
                }
            });
            Styles.Add(new Style(x => x.OfType<Ellipse>().Class("video-progress-thumb"))
            {
                Setters =
                {
                    new Setter(WidthProperty, 0d),
                    new Setter(HeightProperty, 0d),
                    new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                    new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(MarginProperty, new Thickness(-6, 0, 0, 0)),
                    new Setter(TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = WidthProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() },
                        new DoubleTransition { Property = HeightProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() },
                    }),
                    new Setter(EffectProperty, new DropShadowEffect { BlurRadius = 4, OffsetX = 0, OffsetY = 1, Opacity = 0.5, Color = Color.FromUInt32(0xFF000000) }),
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-container").Class(":pointerover").Descendant().OfType<Ellipse>().Class("video-progress-thumb"))
            {
                Setters =
                {
                    new Setter(WidthProperty, 14d),
                    new Setter(HeightProperty, 14d),
                }
            });
            Styles.Add(new Style(x => x.OfType<Ellipse>().Class("video-progress-thumb").Class("dragging"))
            {
                Setters =
                {
                    new Setter(WidthProperty, 16d),
                    new Setter(HeightProperty, 16d),
                    new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFF00C8FF)),
                }
            });

            // Video area with subtitle, loading, error overlays and the show-controls button
            SubtitleBorder = new Border
            {
                Name = "SubtitleBorder",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 80),
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = false,
                [!IsVisibleProperty] = new Binding("IsSubtitleEnabled"),
                Background = new ImmutableSolidColorBrush(0xB0000000),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("CurrentSubtitleText"),
                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    FontSize = 24,
                    FontWeight = FontWeight.Bold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 900,
                    LineHeight = 32,
                },
            };

            VideoView = new VideoView
            {
                Name = "VideoView",
                Content = SubtitleBorder,
                // The native video surface covers whatever lies under it, so it steps aside while an
                // error (and its retry button) is shown.
                [!IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNull },
            };

            var loadingOverlay = new Border
            {
                Background = new ImmutableSolidColorBrush(0x80000000),
                [!IsVisibleProperty] = new Binding("IsLoading"),
                IsHitTestVisible = false,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 10,
                    Children =
                    {
                        new ProgressBar
                        {
                            IsIndeterminate = true,
                            Width = 200,
                            Height = 4,
                        },
                        new TextBlock
                        {
                            Text = "正在加载视频...",
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                    },
                },
            };

            var errorOverlay = new Border
            {
                Background = new ImmutableSolidColorBrush(0x80000000),
                [!IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "⚠\uFE0F",
                            FontSize = 48,
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 400,
                        },
                        new Button
                        {
                            Content = "重试",
                            [!Button.CommandProperty] = new Binding("RetryLoadCommand"),
                            [!IsVisibleProperty] = new Binding("CanRetry"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Padding = new Thickness(20, 8, 20, 8),
                            Margin = new Thickness(0, 10, 0, 0),
                            Background = new ImmutableSolidColorBrush(0xFF2196F3),
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                            FontSize = 14,
                        },
                    },
                },
            };

            TransparentOverlay = new Grid
            {
                Name = "TransparentOverlay",
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            };
            TransparentOverlay.PointerPressed += OnVideoAreaPointerPressed;
            TransparentOverlay.Tapped += OnVideoAreaTapped;
            TransparentOverlay.PointerMoved += OnPointerMoved;

            ShowControlsButton = new Border
            {
                Name = "ShowControlsButton",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 20),
                Background = new ImmutableSolidColorBrush(0x80000000),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(15, 8, 15, 8),
                Cursor = new Cursor(StandardCursorType.Hand),
                [!IsVisibleProperty] = new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings =
                    {
                        new Binding("!ControlsVisible"),
                        new Binding("!IsLoading"),
                    },
                },
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    IsHitTestVisible = false,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "▲",
                            FontSize = 14,
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                            VerticalAlignment = VerticalAlignment.Center,
                            IsHitTestVisible = false,
                        },
                        new TextBlock
                        {
                            Text = "显示控制面板",
                            FontSize = 13,
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                            VerticalAlignment = VerticalAlignment.Center,
                            IsHitTestVisible = false,
                        },
                    },
                },
            };
            ShowControlsButton.PointerPressed += OnShowControlsButtonClick;

            var videoArea = new Grid
            {
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 0,
                Background = new ImmutableSolidColorBrush(0xFF000000),
                Children =
                {
                    VideoView,
                    loadingOverlay,
                    TransparentOverlay,
                    // Above the click-catching overlay, so its retry button can be pressed.
                    errorOverlay,
                    ShowControlsButton,
                },
            };

            // Episode list panel
            var episodePanel = new Border
            {
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 1,
                Background = new ImmutableSolidColorBrush(0xDD000000),
                Width = 280,
                [!IsVisibleProperty] = new Binding("IsEpisodeListVisible"),
                Child = new Grid
                {
                    Margin = new Thickness(10),
                    RowDefinitions = new RowDefinitions("Auto,*"),
                    Children =
                    {
                        new StackPanel
                        {
                            [Grid.RowProperty] = 0,
                            Margin = new Thickness(0, 0, 0, 10),
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "播放列表",
                                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                    FontSize = 16,
                                    FontWeight = FontWeight.Bold,
                                    Margin = new Thickness(0, 0, 0, 10),
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("EpisodeList.Count") { StringFormat = "共 {0} 集" },
                                    Foreground = new ImmutableSolidColorBrush(0xFFCCCCCC),
                                    FontSize = 12,
                                },
                            },
                        },
                        new ScrollViewer
                        {
                            [Grid.RowProperty] = 1,
                            Content = new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("EpisodeList"),
                                ItemTemplate = new FuncDataTemplate<FileNode>((_, _) => new Button
                                {
                                    [!ContentControl.ContentProperty] = new Binding("FileName"),
                                    [!Button.CommandParameterProperty] = new Binding(),
                                    [!Button.CommandProperty] = new Binding("DataContext.PlayEpisodeCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } },
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                }),
                            },
                        },
                    },
                },
            };

            // Progress bar
            ProgressBarTrack = new Border
            {
                Name = "ProgressBarTrack",
                Classes = { "video-progress-track" },
            };
            ProgressBarFill = new Border
            {
                Name = "ProgressBarFill",
                Classes = { "video-progress-track", "video-progress-fill" },
            };
            ProgressBarThumb = new Ellipse
            {
                Name = "ProgressBarThumb",
                Classes = { "video-progress-thumb" },
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false,
            };
            ProgressBarContainer = new Border
            {
                Name = "ProgressBarContainer",
                [Grid.ColumnProperty] = 1,
                Classes = { "video-progress-container" },
                Child = new Grid
                {
                    Children =
                    {
                        ProgressBarTrack,
                        ProgressBarFill,
                        ProgressBarThumb,
                    },
                },
            };
            ProgressBarContainer.PointerPressed += OnProgressBarPointerPressed;
            ProgressBarContainer.PointerMoved += OnProgressBarPointerMoved;
            ProgressBarContainer.PointerReleased += OnProgressBarPointerReleased;
            ProgressBarContainer.PointerEntered += OnProgressBarPointerEntered;
            ProgressBarContainer.PointerExited += OnProgressBarPointerExited;

            var progressRow = new Grid
            {
                [Grid.RowProperty] = 0,
                Margin = new Thickness(0, 0, 0, 10),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 0,
                        [!TextBlock.TextProperty] = new Binding("CurrentTimeText"),
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 10, 0),
                    },
                    ProgressBarContainer,
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 2,
                        [!TextBlock.TextProperty] = new Binding("DurationText"),
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(10, 0, 0, 0),
                    },
                },
            };

            // Playback controls
            var playbackSpeedComboBox = new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("AvailablePlaybackSpeeds"),
                DisplayMemberBinding = new Binding("DisplayName"),
                [!ComboBox.SelectedItemProperty] = new Binding("SelectedPlaybackSpeedItem"),
                MinWidth = 100,
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "播放速度",
            };
            playbackSpeedComboBox.SelectionChanged += OnPlaybackSpeedSelectionChanged;

            DefinitionComboBox = new ComboBox
            {
                Name = "DefinitionComboBox",
                [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableDefinitions"),
                DisplayMemberBinding = new Binding("DisplayName"),
                [!ComboBox.SelectedItemProperty] = new Binding("SelectedDefinition") { Mode = BindingMode.TwoWay },
                MinWidth = 120,
                VerticalAlignment = VerticalAlignment.Center,
                [!IsVisibleProperty] = new Binding("AvailableDefinitions.Count"),
                [ToolTip.TipProperty] = "清晰度",
                IsTabStop = false,
                Focusable = false,
            };
            DefinitionComboBox.SelectionChanged += OnDefinitionSelectionChanged;

            AudioTrackComboBox = new ComboBox
            {
                Name = "AudioTrackComboBox",
                [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableAudioTracks"),
                DisplayMemberBinding = new Binding("Title"),
                [!ComboBox.SelectedItemProperty] = new Binding("SelectedAudioTrack") { Mode = BindingMode.TwoWay },
                MinWidth = 100,
                VerticalAlignment = VerticalAlignment.Center,
                [!IsVisibleProperty] = new Binding("AvailableAudioTracks.Count"),
                [ToolTip.TipProperty] = "音轨",
                IsTabStop = false,
                Focusable = false,
            };
            AudioTrackComboBox.SelectionChanged += OnAudioTrackSelectionChanged;

            var subtitleComboBox = new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableSubtitles"),
                DisplayMemberBinding = new Binding("DisplayName"),
                [!ComboBox.SelectedItemProperty] = new Binding("SelectedSubtitle"),
                MinWidth = 120,
                VerticalAlignment = VerticalAlignment.Center,
                [!IsVisibleProperty] = new Binding("AvailableSubtitles.Count"),
                [ToolTip.TipProperty] = "字幕",
            };
            subtitleComboBox.SelectionChanged += OnSubtitleSelectionChanged;

            var systemPlayerButton = new Button
            {
                Width = 40,
                Height = 40,
                Content = "⇱",
                FontSize = 18,
                [ToolTip.TipProperty] = "用系统播放器打开",
            };
            systemPlayerButton.Click += OnSystemPlayerClick;

            // The row wraps, so every control stays reachable in a window narrower than the row.
            var buttonRow = new WrapPanel
            {
                [Grid.RowProperty] = 1,
                ItemSpacing = 8,
                LineSpacing = 4,
                Children =
                {
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("PlayPreviousVideoCommand"),
                        Width = 40,
                        Height = 40,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        [ToolTip.TipProperty] = "上一集",
                        [!IsVisibleProperty] = new Binding("EpisodeList.Count"),
                        Content = new TextBlock
                        {
                            Text = "⏮",
                            FontSize = 18,
                            FontFamily = new FontFamily(SymbolFontFamily),
                        },
                    },
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("SeekBackwardCommand"),
                        Width = 45,
                        Height = 40,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        [ToolTip.TipProperty] = "后退10秒 (←)",
                        Content = new TextBlock
                        {
                            Text = "-10",
                            FontSize = 14,
                            FontWeight = FontWeight.Bold,
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        },
                    },
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("PlayPauseCommand"),
                        Width = 60,
                        Height = 50,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        [ToolTip.TipProperty] = "播放/暂停 (Space)",
                        Content = new Panel
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "⏸",
                                    FontSize = 24,
                                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                    FontFamily = new FontFamily(SymbolFontFamily),
                                    [!IsVisibleProperty] = new Binding("IsPlaying"),
                                },
                                new TextBlock
                                {
                                    Text = "▶",
                                    FontSize = 24,
                                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                    FontFamily = new FontFamily(SymbolFontFamily),
                                    [!IsVisibleProperty] = new Binding("!IsPlaying"),
                                },
                            },
                        },
                    },
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("SeekForwardCommand"),
                        Width = 45,
                        Height = 40,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        [ToolTip.TipProperty] = "快进10秒 (→)",
                        Content = new TextBlock
                        {
                            Text = "+10",
                            FontSize = 14,
                            FontWeight = FontWeight.Bold,
                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        },
                    },
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("PlayNextVideoCommand"),
                        Width = 40,
                        Height = 40,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        [ToolTip.TipProperty] = "下一集",
                        [!IsVisibleProperty] = new Binding("EpisodeList.Count"),
                        Content = new TextBlock
                        {
                            Text = "⏭",
                            FontSize = 18,
                            FontFamily = new FontFamily(SymbolFontFamily),
                        },
                    },
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("StopCommand"),
                        Width = 40,
                        Height = 40,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        [ToolTip.TipProperty] = "停止",
                        Content = new TextBlock
                        {
                            Text = "⏹",
                            FontSize = 18,
                            FontFamily = new FontFamily(SymbolFontFamily),
                        },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 5,
                        Margin = new Thickness(10, 0, 0, 0),
                        Children =
                        {
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("ToggleMuteCommand"),
                                Width = 40,
                                Height = 40,
                                Content = "🔊",
                                FontSize = 18,
                                [ToolTip.TipProperty] = "静音/取消静音 (M)",
                            },
                            new Slider
                            {
                                Minimum = 0,
                                Maximum = 1,
                                [!Slider.ValueProperty] = new Binding("Volume"),
                                Width = 100,
                                VerticalAlignment = VerticalAlignment.Center,
                                [ToolTip.TipProperty] = "音量 (↑↓)",
                            },
                        },
                    },
                    playbackSpeedComboBox,
                    DefinitionComboBox,
                    AudioTrackComboBox,
                    subtitleComboBox,
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("LoadExternalSubtitleCommand"),
                        Width = 40,
                        Height = 40,
                        Content = "+",
                        FontSize = 20,
                        FontWeight = FontWeight.Bold,
                        [ToolTip.TipProperty] = "添加外挂字幕",
                    },
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("ToggleSubtitleCommand"),
                        Width = 40,
                        Height = 40,
                        Content = "CC",
                        FontSize = 14,
                        FontWeight = FontWeight.Bold,
                        [ToolTip.TipProperty] = "字幕开关",
                        [!IsVisibleProperty] = new Binding("AvailableSubtitles.Count"),
                    },
                    new Button
                    {
                        CommandParameter = -0.5,
                        [!Button.CommandProperty] = new Binding("AdjustSubtitleSyncCommand"),
                        Height = 40,
                        Content = "-0.5s",
                        [ToolTip.TipProperty] = "字幕提前0.5秒",
                        [!IsVisibleProperty] = new Binding("AvailableSubtitles.Count"),
                    },
                    new Button
                    {
                        CommandParameter = 0.5,
                        [!Button.CommandProperty] = new Binding("AdjustSubtitleSyncCommand"),
                        Height = 40,
                        Content = "+0.5s",
                        [ToolTip.TipProperty] = "字幕延后0.5秒",
                        [!IsVisibleProperty] = new Binding("AvailableSubtitles.Count"),
                    },
                    new Rectangle
                    {
                        Width = 1,
                        Fill = new ImmutableSolidColorBrush(0x00FFFFFF),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                    },
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("ToggleEpisodeListCommand"),
                        Width = 40,
                        Height = 40,
                        Content = "☰",
                        FontSize = 20,
                        [ToolTip.TipProperty] = "播放列表",
                        [!IsVisibleProperty] = new Binding("EpisodeList.Count"),
                    },
                    systemPlayerButton,
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("ToggleFullScreenCommand"),
                        Width = 40,
                        Height = 40,
                        Content = "⛶",
                        FontSize = 20,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        [ToolTip.TipProperty] = "全屏/退出全屏 (F/F11)",
                    },
                },
            };

            var controlsPanel = new Border
            {
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 0,
                [Grid.ColumnSpanProperty] = 2,
                Background = new ImmutableSolidColorBrush(0xCC000000),
                Padding = new Thickness(15, 10, 15, 10),
                [!IsVisibleProperty] = new Binding("ControlsVisible"),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    Children =
                    {
                        progressRow,
                        buttonRow,
                    },
                },
            };

            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    videoArea,
                    episodePanel,
                    controlsPanel,
                },
            };

            nameScope.Register("VideoView", VideoView);
            nameScope.Register("SubtitleBorder", SubtitleBorder);
            nameScope.Register("TransparentOverlay", TransparentOverlay);
            nameScope.Register("ShowControlsButton", ShowControlsButton);
            nameScope.Register("ProgressBarContainer", ProgressBarContainer);
            nameScope.Register("ProgressBarTrack", ProgressBarTrack);
            nameScope.Register("ProgressBarFill", ProgressBarFill);
            nameScope.Register("ProgressBarThumb", ProgressBarThumb);
            nameScope.Register("DefinitionComboBox", DefinitionComboBox);
            nameScope.Register("AudioTrackComboBox", AudioTrackComboBox);
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }
    }
}
