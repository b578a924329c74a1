/*
 * Plays one audio source at a time through NAudio, opening local paths directly and downloading
 * http(s) URLs to a temporary file first. LoadAsync releases any previous player, reader and temp
 * file, then builds a WaveOutEvent over a MediaFoundationReader, applies the stored volume and
 * subscribes OnPlaybackStopped. Play, Pause and Stop then act on the player, while seeking and the
 * time queries act on the reader. Load, play and playback failures raise PlaybackError; stop, seek
 * and cleanup failures are only logged.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using NAudio.Wave;
using Talrovik.Helpers;

namespace Talrovik.Services
{
    /// <summary>
    /// 基于 NAudio 的音频播放服务（Windows 原生播放双解方案）
    /// </summary>
    public class NAudioPlaybackService : IAudioPlaybackService
    {
        /// <summary>
        /// Null before the first LoadAsync and after DisposeCurrentPlayer, which is why each member
        /// that uses it checks for null first.
        /// </summary>
        private IWavePlayer? _wavePlayer;
        /// <summary>
        /// Decodes the opened file and supplies position, length and duration; IsLoaded reports
        /// whether it exists.
        /// </summary>
        private MediaFoundationReader? _audioFileReader;
        /// <summary>
        /// Kept apart from the player so a value set before or between loads is applied when
        /// LoadAsync creates the next player.
        /// </summary>
        private float _volume = 0.5f;
        private string? _currentUrl;
        /// <summary>
        /// Set only for remote URLs so DisposeCurrentPlayer can delete the downloaded file.
        /// </summary>
        private string? _currentTempFile;
        /// <summary>
        /// While false, Play refuses to run and LoadAsync calls InitializeAsync first.
        /// </summary>
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// Only the Playing state counts, so a paused or stopped player reports false.
        /// </summary>
        public bool IsPlaying => _wavePlayer != null && _wavePlayer.PlaybackState == PlaybackState.Playing;
        public bool IsLoaded => _audioFileReader != null;

        public event EventHandler? PlaybackEnded;
        public event EventHandler<string>? PlaybackError;
        public event EventHandler<TimeSpan>? DurationChanged;
        public event EventHandler<TimeSpan>? TimeChanged;

        /// <summary>
        /// 异步初始化服务
        /// </summary>
        public Task<bool> InitializeAsync()
        {
            // Initialization only sets the flag and logs; a repeated call returns true without
            // logging again.
            if (_isInitialized)
                return Task.FromResult(true);

            try
            {
                _isInitialized = true;
                LogHelper.LogInfo("[NAudioPlaybackService] Initialized successfully");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[NAudioPlaybackService] Initialization failed", ex);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// 加载播放地址
        /// </summary>
        public async Task<bool> LoadAsync(string url)
        {
            if (!_isInitialized && !await InitializeAsync())
                return false;

            try
            {
                // The previous player, reader and temp file are released before new ones are
                // created.
                Stop();
                DisposeCurrentPlayer();

                _currentUrl = url;

                // 创建 NAudio 播放器
                _wavePlayer = new WaveOutEvent
                {
                    DesiredLatency = 100, // 100ms 延迟
                    NumberOfBuffers = 3
                };

                // 创建音频文件读取器
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    // 先下载完整数据到临时文件（开始缓冲）
                    var tempFile = await DownloadToTempFileAsync(url);
                    _currentTempFile = tempFile;
                    _audioFileReader = new MediaFoundationReader(tempFile);
                }
                else
                {
                    // 本地文件
                    _audioFileReader = new MediaFoundationReader(url);
                }

                // 初始化播放器并设置音量
                _wavePlayer.Init(_audioFileReader);
                // The caller must still call Play; loading only prepares output.
                _wavePlayer.Volume = _volume;

                // 监听播放结束
                _wavePlayer.PlaybackStopped += OnPlaybackStopped;

                LogHelper.LogInfo($"[NAudioPlaybackService] Loaded: {url}, Duration: {GetDuration()}");
                return true;
            }
            catch (Exception ex)
            {
                // Download, open and init failures end here: PlaybackError carries the exception
                // text and false is returned.
                LogHelper.LogError("[NAudioPlaybackService] Load failed", ex);
                PlaybackError?.Invoke(this, $"加载失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 下载音频数据到临时文件
        /// </summary>
        private async Task<string> DownloadToTempFileAsync(string url)
        {
            // A new GUID per download keeps successive downloads from sharing a file name.
            var tempFile = Path.Combine(Path.GetTempPath(), $"115life_audio_{Guid.NewGuid()}.tmp");
            
            try
            {
                // First attempt: 30-second timeout, streamed to disk; a non-success status throws
                // from EnsureSuccessStatusCode and falls into the catch.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                using var fileStream = File.Create(tempFile);
                // The whole response body is written, so the temp file holds the complete track.
                await response.Content.CopyToAsync(fileStream);
                
                LogHelper.LogInfo($"[NAudioPlaybackService] Downloaded file: {tempFile}");
                return tempFile;
            }
            catch (Exception ex)
            {
                // One retry follows any first failure; if it also throws, the exception reaches
                // LoadAsync's catch.
                LogHelper.LogError($"[NAudioPlaybackService] Failed to download file", ex);
                
                // 降级：尝试直接下载完整文件
                using var httpClient = new HttpClient();
                // The retry buffers the whole body in memory and overwrites the same path; the
                // first attempt's stream was already closed when the try block exited.
                httpClient.Timeout = TimeSpan.FromMinutes(5);
                
                var audioData = await httpClient.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(tempFile, audioData);
                
                return tempFile;
            }
        }

        /// <summary>
        /// 播放停止事件
        /// </summary>
        private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
        {
            // This handler runs on errors and on clean stops, including an explicit Stop call.
            if (e.Exception != null)
            {
                LogHelper.LogError("[NAudioPlaybackService] Playback stopped with error", e.Exception);
                PlaybackError?.Invoke(this, $"播放错误: {e.Exception.Message}");
            }
            else
            {
                // 播放到达末尾
                if (_audioFileReader?.Position >= _audioFileReader?.Length - 1000)
                {
                    // End of track means the reader position is within 1000 bytes of Length: for a
                    // 5,000,000-byte stream, 4,999,000 or more counts, while a Stop mid-track
                    // raises nothing. With no reader both sides are null and the comparison is
                    // false.
                    LogHelper.LogInfo("[NAudioPlaybackService] Playback ended normally");
                    PlaybackEnded?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// 播放控制
        /// </summary>
        public void Play()
        {
            // Only LoadAsync creates the player, so a successful load must come first; this also
            // resumes after Pause.
            if (!_isInitialized || _wavePlayer == null)
            {
                LogHelper.LogWarning("[NAudioPlaybackService] Cannot play: not initialized");
                return;
            }

            try
            {
                _wavePlayer.Play();
                LogHelper.LogInfo("[NAudioPlaybackService] Playing");
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[NAudioPlaybackService] Play failed", ex);
                PlaybackError?.Invoke(this, $"播放失败: {ex.Message}");
            }
        }

        public void Pause()
        {
            // Does nothing while paused, stopped or unloaded.
            if (_wavePlayer?.PlaybackState == PlaybackState.Playing)
            {
                _wavePlayer.Pause();
                LogHelper.LogInfo("[NAudioPlaybackService] Paused");
            }
        }

        public void Stop()
        {
            // LoadAsync and Dispose call this first and rely on it not throwing.
            if (_wavePlayer != null)
            {
                try
                {
                    _wavePlayer.Stop();
                    LogHelper.LogInfo("[NAudioPlaybackService] Stopped");
                }
                catch (Exception ex)
                {
                    LogHelper.LogError("[NAudioPlaybackService] Stop failed", ex);
                }
            }
        }

        public void SetVolume(double volume)
        {
            // For example, 1.7 becomes 1.0 and -0.2 becomes 0.0.
            _volume = (float)Math.Clamp(volume, 0.0, 1.0);
            if (_wavePlayer != null)
            {
                _wavePlayer.Volume = _volume;
            }
        }

        public void SetPosition(double position)
        {
            // position: 0~1 范围
            if (_audioFileReader != null && _audioFileReader.CanSeek)
            {
                try
                {
                    // The fraction maps onto byte length: 0.25 of a 1,000,000-byte stream seeks to
                    // byte 250,000.
                    var positionInBytes = (long)(position * _audioFileReader.Length);
                    _audioFileReader.Position = positionInBytes;
                    LogHelper.LogInfo($"[NAudioPlaybackService] Seek to position: {position:P}");
                }
                catch (Exception ex)
                {
                    LogHelper.LogError("[NAudioPlaybackService] Seek failed", ex);
                }
            }
        }

        public double GetPosition()
        {
            // Returns 0 instead of NaN for an empty stream; otherwise the 0 to 1 fraction that
            // SetPosition takes.
            if (_audioFileReader == null || _audioFileReader.Length == 0)
                return 0;
            
            return (double)_audioFileReader.Position / _audioFileReader.Length;
        }

        public TimeSpan GetDuration()
        {
            // Both time queries return TimeSpan.Zero when nothing is loaded.
            return _audioFileReader?.TotalTime ?? TimeSpan.Zero;
        }

        public TimeSpan GetCurrentTime()
        {
            return _audioFileReader?.CurrentTime ?? TimeSpan.Zero;
        }

        /// <summary>
        /// 清理旧播放器
        /// </summary>
        private void DisposeCurrentPlayer()
        {
            try
            {
                if (_wavePlayer != null)
                {
                    // Detached before Dispose so stopping the old player cannot run
                    // OnPlaybackStopped.
                    _wavePlayer.PlaybackStopped -= OnPlaybackStopped;
                    _wavePlayer.Dispose();
                    _wavePlayer = null;
                }

                if (_audioFileReader != null)
                {
                    _audioFileReader.Dispose();
                    _audioFileReader = null;
                }

                // 删除临时文件
                if (!string.IsNullOrEmpty(_currentTempFile) && File.Exists(_currentTempFile))
                {
                    try
                    {
                        // The path is cleared only after a successful delete; a failed delete is
                        // swallowed and retried on the next call.
                        File.Delete(_currentTempFile);
                        LogHelper.LogInfo($"[NAudioPlaybackService] Deleted temp file: {_currentTempFile}");
                        _currentTempFile = null;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[NAudioPlaybackService] Failed to dispose player", ex);
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Stop and DisposeCurrentPlayer catch their own errors, so the flag is set and later
            // calls return early.
            if (_isDisposed)
                return;

            try
            {
                Stop();
                DisposeCurrentPlayer();
                _isDisposed = true;
                LogHelper.LogInfo("[NAudioPlaybackService] Disposed");
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[NAudioPlaybackService] Dispose failed", ex);
            }
        }
    }
}
