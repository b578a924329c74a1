/*
 * Plays audio through one LibVLC instance and one media player, both created lazily in
 * InitializeAsync and shared by all later calls. A caller loads a URL with LoadAsync, then drives
 * playback with Play, Pause, Stop, SetVolume and SetPosition. Player callbacks are forwarded as
 * the service's own events: end of playback, errors, duration once it is known, and the current
 * time. Dispose releases the media, then the player, then the LibVLC instance, and later calls
 * find the fields null.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Talrovik.Helpers;
using LibVLCSharp.Shared;

namespace Talrovik.Services
{
    /// <summary>
    /// 跨平台音频播放服务 - 使用 LibVLCSharp
    /// 支持 Windows 和 Linux 平台
    /// </summary>
    public class CrossPlatformAudioService : IAudioPlaybackService
    {
        /// <summary>
        /// These three native-backed objects are owned by this instance and released only in
        /// Dispose; a new _currentMedia replaces and disposes the previous one on each load.
        /// </summary>
        private LibVLC? _libVLC;
        private MediaPlayer? _mediaPlayer;
        private Media? _currentMedia;
        private bool _isInitialized;
        private bool _isDisposed;

        public bool IsPlaying => _mediaPlayer?.IsPlaying ?? false;
        public bool IsLoaded => _currentMedia != null;

        public event EventHandler? PlaybackEnded;
        public event EventHandler<string>? PlaybackError;
        public event EventHandler<TimeSpan>? DurationChanged;
        public event EventHandler<TimeSpan>? TimeChanged;

        public async Task<bool> InitializeAsync()
        {
            if (_isInitialized)
            {
                return true;
            }

            try
            {
                // The native library loading and LibVLC construction run on a thread-pool thread
                // so the caller's thread is not blocked while native code starts up.
                await Task.Run(() =>
                {
                    // 初始化 LibVLC
                    LibVLCSharp.Shared.Core.Initialize();
                    
                // 创建 LibVLC 实例（支持 HTTP 流和 HTTPS）
                var options = new[]
                {
                    "--no-video",           // 不显示视频窗口
                    "--no-spu",             // 不启用字幕
                    "--no-osd",             // 不显示 OSD
                    "--network-caching=3000", // 网络缓存 3秒
                    "--file-caching=1000",  // 文件缓存 1秒
                    "--live-caching=1000"   // 直播缓存 1秒
                };
                    
                    _libVLC = new LibVLC(options);
                    _mediaPlayer = new MediaPlayer(_libVLC);

                    // 订阅事件
                    _mediaPlayer.EndReached += (sender, e) =>
                    {
                        // These handlers run from inside the player's own callbacks, so
                        // subscribers are not called on the thread that started playback.
                        PlaybackEnded?.Invoke(this, EventArgs.Empty);
                    };

                    _mediaPlayer.EncounteredError += (sender, e) =>
                    {
                        PlaybackError?.Invoke(this, "播放出错");
                    };
                    
                    // 订阅播放事件 - 播放开始时获取时长
                    _mediaPlayer.Playing += (sender, e) =>
                    {
                        // Only logs the length at play start; the duration is actually published
                        // through LengthChanged below.
                        long duration = _mediaPlayer?.Length ?? 0;
                        LogHelper.LogInfo($"[CrossPlatformAudioService] Playing event - Duration: {duration}ms");
                    };
                    
                    // 订阅时长变化事件
                    _mediaPlayer.LengthChanged += (sender, e) =>
                    {
                        long length = e.Length;
                        // Lengths of 0 or less mean the duration is not known yet, so no
                        // DurationChanged is raised until a positive value arrives.
                        if (length > 0)
                        {
                            var duration = TimeSpan.FromMilliseconds(length);
                            LogHelper.LogInfo($"[CrossPlatformAudioService] LengthChanged: {length}ms ({duration:mm\\:ss})");
                            DurationChanged?.Invoke(this, duration);
                        }
                    };

                    // 订阅时间变化事件
                    _mediaPlayer.TimeChanged += (sender, e) =>
                    {
                        long time = e.Time;
                        // Negative times are skipped, so TimeChanged only reports real playback
                        // positions in milliseconds.
                        if (time >= 0)
                        {
                            TimeChanged?.Invoke(this, TimeSpan.FromMilliseconds(time));
                        }
                    };
                });

                _isInitialized = true;
                LogHelper.LogInfo($"[CrossPlatformAudioService] Initialized successfully on {RuntimeInformation.OSDescription}");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[CrossPlatformAudioService] Initialization failed", ex);
                return false;
            }
        }

        public async Task<bool> LoadAsync(string url)
        {
            if (!_isInitialized)
            {
                // Loading initializes on demand, so a caller can skip InitializeAsync; if
                // initialization fails, the load returns false without raising PlaybackError.
                var initResult = await InitializeAsync();
                if (!initResult)
                {
                    return false;
                }
            }

            // new Uri throws for a relative or malformed URL; the catch turns that into a false
            // return plus a PlaybackError event.
            try
            {
                // 释放旧的媒体
                _currentMedia?.Dispose();

                // 创建新的媒体
                _currentMedia = new Media(_libVLC!, new Uri(url), Array.Empty<string>());

                // 设置到播放器
                _mediaPlayer!.Media = _currentMedia;
                
                // 播放前不解析媒体，让播放时自动加载时长信息
                LogHelper.LogInfo($"[CrossPlatformAudioService] Loaded: {url}");
                // Loading only attaches the media and does not start playback; Play must be called
                // next, and the duration is reported after play begins.
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[CrossPlatformAudioService] Load failed", ex);
                PlaybackError?.Invoke(this, $"加载失败: {ex.Message}");
                return false;
            }
        }

        public void Play()
        {
            // Play does not initialize on demand: before a successful InitializeAsync or LoadAsync
            // it only logs a warning.
            if (!_isInitialized || _mediaPlayer == null)
            {
                LogHelper.LogWarning("[CrossPlatformAudioService] Cannot play: not initialized");
                return;
            }

            try
            {
                _mediaPlayer.Play();
                LogHelper.LogInfo("[CrossPlatformAudioService] Playing");
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[CrossPlatformAudioService] Play failed", ex);
                PlaybackError?.Invoke(this, $"播放失败: {ex.Message}");
            }
        }

        public void Pause()
        {
            // LibVLC's Pause toggles the pause state, so the IsPlaying guard keeps a call on an
            // already paused player from resuming it.
            if (_mediaPlayer?.IsPlaying == true)
            {
                _mediaPlayer.Pause();
                LogHelper.LogInfo("[CrossPlatformAudioService] Paused");
            }
        }

        public void Stop()
        {
            if (_mediaPlayer != null)
            {
                _mediaPlayer.Stop();
                LogHelper.LogInfo("[CrossPlatformAudioService] Stopped");
            }
        }

        public void SetVolume(double volume)
        {
            if (_mediaPlayer != null)
            {
                // Volume takes a 0.0 to 1.0 scale and maps it to LibVLC's percent scale,
                // truncating: 0.75 becomes 75 and 0.333 becomes 33.
                _mediaPlayer.Volume = (int)(volume * 100);
            }
        }

        public void SetPosition(double position)
        {
            if (_mediaPlayer != null)
            {
                // Position is a fraction of the media length, so 0.5 seeks to the middle;
                // GetPosition returns the same scale.
                _mediaPlayer.Position = (float)position;
            }
        }

        public double GetPosition()
        {
            return _mediaPlayer?.Position ?? 0;
        }

        public TimeSpan GetDuration()
        {
            if (_mediaPlayer == null)
            {
                return TimeSpan.Zero;
            }
            
            // The player reports -1 or 0 until the media has been parsed, which usually happens
            // only after playback starts.
            long length = _mediaPlayer.Length;
            
            // 如果长度为0或-1，说明还没有获取到时长
            if (length <= 0)
            {
                return TimeSpan.Zero;
            }
            
            return TimeSpan.FromMilliseconds(length);
        }
        
        /// <summary>
        /// 获取当前播放时间
        /// </summary>
        public TimeSpan GetCurrentTime()
        {
            // The player's Time is passed through unfiltered, so a value of -1 gives a TimeSpan of
            // -1 ms.
            long time = _mediaPlayer?.Time ?? 0;
            return TimeSpan.FromMilliseconds(time);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag is set before releasing anything, so a second Dispose call returns at once
            // even if a step below throws.
            _isDisposed = true;

            try
            {
                // Each release step has its own try so a failure in one step does not keep the
                // later objects from being released.
                Stop();
            }
            catch { }

            try
            {
                // Media goes first, then the player, then LibVLC, because the media and the player
                // were created from the LibVLC instance.
                _currentMedia?.Dispose();
            }
            catch { }
            finally
            {
                _currentMedia = null;
            }
            
            try
            {
                _mediaPlayer?.Dispose();
            }
            catch { }
            finally
            {
                _mediaPlayer = null;
            }
            
            try
            {
                // The LibVLC instance is disposed only when initialization completed; the field is
                // nulled in either case.
                if (_libVLC != null && _isInitialized)
                {
                    _libVLC.Dispose();
                }
            }
            catch { }
            finally
            {
                _libVLC = null;
            }
            
            LogHelper.LogInfo("[CrossPlatformAudioService] Disposed");
        }
    }
}
