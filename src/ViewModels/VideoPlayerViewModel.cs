/*
 * Drives a media player window. LoadVideoAsync chooses the audio or the video endpoint of
 * IFileService by file extension. For video it fills the definition, audio track and subtitle
 * lists, restores a stored position from ISettingsService, and starts a 30-second progress report
 * timer for the AllFiles and StarredFiles source modules. The view reports playback back through
 * UpdatePosition, UpdateDuration, UpdateCurrentTime and UpdateSubtitleText, and receives seeks
 * through UserSeekRequested. Definition and audio track switches rebuild VideoUrl and store the
 * current Position in PendingSeekPosition. Sibling files passed to InitializeAsync supply both the
 * episode list and the candidate external subtitle files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Talrovik.ViewModels
{
    /// <summary>
    /// 视频播放器视图模型
    /// </summary>
    public partial class VideoPlayerViewModel : ObservableObject
    {
        /// <summary>
        /// Source of play URLs, subtitle lists and content, download links and the playback reports
        /// sent by the timer, completion and close paths.
        /// </summary>
        private readonly IFileService _fileService;
        private readonly IAuthService _authService;
        private readonly IApiService _apiService;
        /// <summary>
        /// Holds the per-file progress dictionary under PLAYBACK_PROGRESS_KEY, read by
        /// RestorePlaybackPositionAsync and rewritten whole by SavePlaybackPositionAsync.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Last play info returned by the video endpoint. Both switch commands look up
        /// per-definition URLs in its VideoUrlByDefinition map, and a definition switch that falls
        /// back to the API replaces it.
        /// </summary>
        private VideoPlayInfo? _currentVideoPlayInfo;
        
        /// <summary>
        /// Set again after a definition or track switch when it was true before, so playback
        /// continues on the new URL.
        /// </summary>
        [ObservableProperty]
        private bool _isPlaying;

        [ObservableProperty]
        private bool _isLoading;
        
        /// <summary>
        /// Set by ShowError and cleared at the start of each load and each retry.
        /// </summary>
        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private string _windowTitle = "视频播放器";

        /// <summary>
        /// Target of progress reports, retries, saved progress and the episode index lookups by
        /// FileId.
        /// </summary>
        [ObservableProperty]
        private FileNode? _currentFileNode;

        /// <summary>
        /// Stream address the view plays. For audio files it comes from the audio endpoint's
        /// AudioUrl, with Url used when AudioUrl is null.
        /// </summary>
        [ObservableProperty]
        private string? _videoUrl;

        /// <summary>
        /// Kept in 0..1 by VolumeUp and VolumeDown, which step by 0.1; ToggleMute returns to a
        /// fixed 0.5.
        /// </summary>
        [ObservableProperty]
        private double _volume = 0.5;

        /// <summary>
        /// Playback fraction of Duration. UpdatePosition and SeekToPosition clamp it to 0..1, while
        /// UpdateCurrentTime derives it from CurrentTime.
        /// </summary>
        [ObservableProperty]
        private double _position;

        /// <summary>
        /// Stays zero until the view calls UpdateDuration, and the seek, completion and save paths
        /// do nothing while it is zero.
        /// </summary>
        [ObservableProperty]
        private TimeSpan _duration = TimeSpan.Zero;

        [ObservableProperty]
        private TimeSpan _currentTime = TimeSpan.Zero;

        [ObservableProperty]
        private bool _isFullScreen;

        [ObservableProperty]
        private bool _controlsVisible = true;

        /// <summary>
        /// Copied from the play info on each successful video load, together with TokenTime.
        /// </summary>
        [ObservableProperty]
        private string? _token;

        [ObservableProperty]
        private long? _tokenTime;

        [ObservableProperty]
        private string? _userId;

        /// <summary>
        /// Rebuilt by ParseAvailableDefinitions with the highest numeric key first.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DefinitionItem> _availableDefinitions = new();

        [ObservableProperty]
        private DefinitionItem? _selectedDefinition;
        
        /// <summary>
        /// Tracks in the order the play info lists them; a track's index in this list is the number
        /// sent as audio_track.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MultitrackInfo> _availableAudioTracks = new();
        
        [ObservableProperty]
        private MultitrackInfo? _selectedAudioTrack;

        /// <summary>
        /// True only around the SelectedAudioTrack assignment in ParseAvailableAudioTracks. It is a
        /// plain property and raises no change notification.
        /// </summary>
        public bool IsInitializingAudioTracks { get; private set; } = false;
            
        
        /// <summary>
        /// 标记是否正在切换音轨（防止重复切换）
        /// </summary>
        private bool _isSwitchingAudioTrack;
        
        /// <summary>
        /// 标记是否正在切换清晰度（防止重复切换）
        /// </summary>
        private bool _isSwitchingDefinition;
        
        /// <summary>
        /// 当前实际播放的清晰度码率（用于防止AvaloniaUI Slider事件误触发）
        /// </summary>
        private string? _currentPlayingDefinitionBitrate;
        
        /// <summary>
        /// 当前实际播放的音轨索引（-1表示未指定）
        /// </summary>
        private int _currentPlayingAudioTrackIndex;

        /// <summary>
        /// 指定从哪个位置开始播放（用于恢复播放位置），0表示从头开始
        /// </summary>
        public double? PendingSeekPosition { get; set; }

        /// <summary>
        /// 当前播放时间文本（格式：hh:mm:ss）
        /// </summary>
        public string CurrentTimeText => CurrentTime.ToString(@"hh\:mm\:ss");
        
        /// <summary>
        /// 总时长文本（格式：hh:mm:ss）
        /// </summary>
        public string DurationText => Duration.ToString(@"hh\:mm\:ss");
        
        /// <summary>
        /// 播放进度文本（当前时间 / 总时长）
        /// </summary>
        public string PositionText => $"{CurrentTimeText} / {DurationText}";

        /// <summary>
        /// Raised by SeekToPosition with the clamped 0..1 fraction, while IsUserSeek is still true.
        /// </summary>
        public event Action<double>? UserSeekRequested;
        
        /// <summary>
        /// 外部请求跳转到指定位置
        /// </summary>
        public void SeekToPosition(double position)
        {
            // IsUserSeek stays true for the synchronous part of the handlers and is reset in
            // finally, even if a handler throws.
            IsUserSeek = true;
            try
            {
                // Out-of-range input is clamped before it reaches Position or the event; for
                // example, 1.2 becomes 1 and -0.1 becomes 0.
                var newPosition = Math.Clamp(position, 0, 1);
                Position = newPosition;
                if (Duration > TimeSpan.Zero)
                {
                    // CurrentTime is derived only when the duration is known; for example, 0.25 of
                    // a 400-second video gives 100 seconds. With a zero duration, CurrentTime
                    // keeps its old value.
                    CurrentTime = TimeSpan.FromSeconds(Duration.TotalSeconds * Position);
                }
                // 通知外部（视图）需要跳转
                UserSeekRequested?.Invoke(newPosition);
            }
            finally
            {
                IsUserSeek = false;
            }
        }

        /// <summary>
        /// 是否为用户拖动触发
        /// </summary>
        public bool IsUserSeek { get; private set; } = false;
        
        /// <summary>
        /// 更新播放位置（由外部调用）
        /// </summary>
        public void UpdatePosition(double position)
        {
            // Clamping keeps Position within 0..1 whatever value the view reports.
            Position = Math.Clamp(position, 0, 1);
            if (Duration > TimeSpan.Zero)
            {
                CurrentTime = TimeSpan.FromSeconds(Duration.TotalSeconds * Position);
            }
            // The text properties are computed from CurrentTime and Duration and get no generated
            // notification, so they are raised here by hand. For example, 1 h 5 min 3 s shows as
            // 01:05:03.
            OnPropertyChanged(nameof(CurrentTimeText));
            OnPropertyChanged(nameof(PositionText));
        }
        
        /// <summary>
        /// 更新视频总时长（由外部调用）
        /// </summary>
        public void UpdateDuration(TimeSpan duration)
        {
            Duration = duration;
            // DurationText and PositionText both read Duration, so both are raised after it
            // changes.
            OnPropertyChanged(nameof(DurationText));
            OnPropertyChanged(nameof(PositionText));
        }
        
        /// <summary>
        /// 更新当前播放时间（由外部调用）
        /// </summary>
        public void UpdateCurrentTime(TimeSpan currentTime)
        {
            CurrentTime = currentTime;
            if (Duration > TimeSpan.Zero)
            {
                // Position is the ratio of the two times; for example, 30 s of a 120 s video gives
                // 0.25. Unlike UpdatePosition, this path does not clamp.
                Position = CurrentTime.TotalSeconds / Duration.TotalSeconds;
            }
            OnPropertyChanged(nameof(CurrentTimeText));
            OnPropertyChanged(nameof(PositionText));
        }

        #region 上报播放历史相关字段
        
        /// <summary>
        /// 播放上报定时器（每30秒上报一次）
        /// </summary>
        private Timer? _reportTimer;

        /// <summary>
        /// 上次上报时间
        /// </summary>
        private DateTime _lastReportTime = DateTime.MinValue;

        /// <summary>
        /// 上报间隔（30秒）
        /// </summary>
        private const int REPORT_INTERVAL_SECONDS = 30;

        /// <summary>
        /// 播放进度设置键
        /// </summary>
        private const string PLAYBACK_PROGRESS_KEY = "VideoPlaybackProgress";

        /// <summary>
        /// 判断是否需要上报播放历史（全部文件模块和收藏文件模块才上报）
        /// </summary>
        private bool ShouldReportPlayback()
        {
            // A null SourceModule matches neither module, so nothing is reported for it.
            return SourceModule == NavigationModule.AllFiles || 
                   SourceModule == NavigationModule.StarredFiles;
        }

        /// <summary>
        /// 启动上报定时器
        /// </summary>
        private void StartReportTimer()
        {
            // Outside the reporting modules no timer is created, which lets PlayPause and
            // LoadVideoAsync call this without checking first.
            if (!ShouldReportPlayback())
            {
                return;
            }

            // Disposing the previous timer first keeps a single timer alive when playback restarts
            // or another file loads.
            _reportTimer?.Dispose();
            // The System.Threading.Timer callback runs on a thread-pool thread. The first report
            // fires one interval after start and then every 30 seconds, and
            // ReportPlaybackProgressAsync catches its own exceptions.
            _reportTimer = new Timer(async _ =>
            {
                await ReportPlaybackProgressAsync();
            }, null, TimeSpan.FromSeconds(REPORT_INTERVAL_SECONDS), TimeSpan.FromSeconds(REPORT_INTERVAL_SECONDS));
        }

        /// <summary>
        /// 停止上报定时器
        /// </summary>
        private void StopReportTimer()
        {
            // Nulling the field after disposal lets StartReportTimer and repeated stops run
            // without touching a disposed timer.
            _reportTimer?.Dispose();
            _reportTimer = null;
        }

        /// <summary>
        /// 上报播放进度（30秒定时上报）
        /// </summary>
        private async Task ReportPlaybackProgressAsync()
        {
            // Checked again at each tick because SourceModule and CurrentFileNode are settable
            // after the timer starts.
            if (!ShouldReportPlayback() || CurrentFileNode == null)
            {
                return;
            }

            try
            {
                // The position is sent as whole seconds, truncated, so 95.8 s is sent as 95.
                // Definition is sent as 0, and false is passed where ReportPlaybackCompletionAsync
                // passes true.
                long time = (long)CurrentTime.TotalSeconds;
                int definition = 0;

                var response = await _fileService.ReportVideoPlayAsync(CurrentFileNode.PickCode, time, definition, false);
                
                if (response.Success)
                {
                    _lastReportTime = DateTime.Now;
                }
            }
            catch (Exception)
            {
                // 上报失败不影响用户体验
            }
        }

        /// <summary>
        /// 播放完成时上报播放历史
        /// </summary>
        public async Task ReportPlaybackCompletionAsync()
        {
            // Without a positive Duration there is no length to report as the watched time.
            if (!ShouldReportPlayback() || CurrentFileNode == null || Duration.TotalSeconds <= 0)
            {
                return;
            }

            try
            {
                // Completion reports the full length as the watched time, with true as the last
                // argument; for example, a 1423.6-second video is sent as 1423.
                long time = (long)Duration.TotalSeconds;
                int definition = 0;

                _ = (await _fileService.ReportVideoPlayAsync(CurrentFileNode.PickCode, time, definition, true)).Success;
            }
            catch (Exception)
            {
                // 上报失败不影响用户体验
            }
        }

        /// <summary>
        /// 窗口关闭时上报播放历史
        /// </summary>
        public async Task ReportOnCloseAsync()
        {
            // The timer is stopped before any check, so no periodic report can run during or after
            // the closing report.
            StopReportTimer();

            if (!ShouldReportPlayback() || CurrentFileNode == null)
            {
                return;
            }

            try
            {
                long time = (long)CurrentTime.TotalSeconds;
                int definition = 0;

                // Waits at most three seconds, and whichever finishes first of the report and the
                // delay decides. If the delay wins, the method returns and the report task is left
                // running without being awaited.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var reportTask = _fileService.ReportVideoPlayAsync(CurrentFileNode.PickCode, time, definition, false);
                
                if (await Task.WhenAny(reportTask, Task.Delay(3000, cts.Token)) == reportTask)
                {
                    // Cancelling ends the pending Task.Delay so it does not run out the rest of
                    // the three seconds.
                    cts.Cancel();
                    _ = (await reportTask).Success;
                }
            }
            catch (OperationCanceledException)
            {
                // 超时
            }
            catch (Exception)
            {
                // 上报失败不影响用户体验
            }
        }

        #endregion
        
        #region 倍速相关属性

        /// <summary>
        /// Set only by ChangePlaybackSpeed. It starts at 1.0, matching the 1.0x item the
        /// constructor selects.
        /// </summary>
        [ObservableProperty]
        private double _playbackSpeed = 1.0;

        /// <summary>
        /// Filled by InitializePlaybackSpeeds from the constructor.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PlaybackSpeedItem> _availablePlaybackSpeeds = new();

        #endregion

        #region 字幕相关属性

        [ObservableProperty]
        private ObservableCollection<SubtitleInfo> _availableSubtitles = new();

        /// <summary>
        /// After LoadSubtitleContentAsync completes, _subtitleItems holds the parsed lines of this
        /// subtitle.
        /// </summary>
        [ObservableProperty]
        private SubtitleInfo? _selectedSubtitle;

        /// <summary>
        /// Turned on by a load only when parsing gave at least one item; ToggleSubtitle can also
        /// flip it. UpdateSubtitleText needs parsed items as well as this flag to show any text.
        /// </summary>
        [ObservableProperty]
        private bool _isSubtitleEnabled = false;

        [ObservableProperty]
        private string _currentSubtitleText = string.Empty;

        /// <summary>
        /// Parsed cues of the selected subtitle. The field is cleared before each load and replaced
        /// by the parser's list on each successful one.
        /// </summary>
        private List<SubtitleItem> _subtitleItems = new();
        /// <summary>
        /// Instance parser used for Parse; the per-time lookup is the static
        /// SubtitleParserService.GetSubtitleForTime.
        /// </summary>
        private readonly SubtitleParserService _subtitleParser = new();

        /// <summary>
        /// 字幕同步偏移量（秒），用于手动调整字幕显示时间
        /// 正数表示字幕延后显示，负数表示字幕提前显示
        /// </summary>
        private double _subtitleSyncOffset = 0;

        private int _subtitleDebugCounter = 0; // 调试计数器

        #endregion


        /// <summary>
        /// 初始化播放器
        /// </summary>
        public VideoPlayerViewModel(
            IFileService fileService,
            IAuthService authService,
            IApiService apiService,
            ISettingsService settingsService)
        {
            _fileService = fileService;
            _authService = authService;
            _apiService = apiService;
            _settingsService = settingsService;
            // Built here so a new instance already has the six speeds and the 1.0x selection.
            InitializePlaybackSpeeds();
        }

        /// <summary>
        /// 初始化倍速列表
        /// </summary>
        private void InitializePlaybackSpeeds()
        {
            // Clearing first makes a repeated call rebuild the same six entries instead of adding
            // duplicates.
            AvailablePlaybackSpeeds.Clear();
            AvailablePlaybackSpeeds.Add(new PlaybackSpeedItem { Speed = 0.5, DisplayName = "0.5x" });
            AvailablePlaybackSpeeds.Add(new PlaybackSpeedItem { Speed = 0.75, DisplayName = "0.75x" });
            // The 1.0x item is kept in a local so the selection is the very instance in the list;
            // PlaybackSpeedItem has no value equality, so a new item with the same values would
            // not match.
            var normalSpeed = new PlaybackSpeedItem { Speed = 1.0, DisplayName = "1.0x (正常)" };
            AvailablePlaybackSpeeds.Add(normalSpeed);
            AvailablePlaybackSpeeds.Add(new PlaybackSpeedItem { Speed = 1.25, DisplayName = "1.25x" });
            AvailablePlaybackSpeeds.Add(new PlaybackSpeedItem { Speed = 1.5, DisplayName = "1.5x" });
            AvailablePlaybackSpeeds.Add(new PlaybackSpeedItem { Speed = 2.0, DisplayName = "2.0x" });

            // 设置默认选中项为 1.0x
            SelectedPlaybackSpeedItem = normalSpeed;
        }

        /// <summary>
        /// 异步初始化并加载媒体文件
        /// </summary>
        public async Task InitializeAsync(FileNode fileNode, List<FileNode>? filesInDirectory = null)
        {
            // Marks where AutoPlayNextVideoAsync stops after one full loop through the episodes.
            FirstPlayedFile = fileNode;
            HasCompletedOneLoop = false;
            
            // Without a sibling list, the previous _filesInDirectory and EpisodeList are kept.
            if (filesInDirectory != null)
            {
                // Assigned before loading because LoadSubtitlesAsync scans this list for matching
                // subtitle files.
                _filesInDirectory = filesInDirectory;
                // Builds EpisodeList from the video files in the new list.
                LoadVideoFilesFromDirectory();
            }
            
            await LoadVideoAsync(fileNode);
        }

        /// <summary>
        /// 异步加载媒体文件（统一处理视频和音频）
        /// </summary>
        public async Task LoadVideoAsync(FileNode fileNode)
        {
            // A null node sets the error and returns before any state changes.
            if (fileNode == null)
            {
                ShowError("文件节点为空");
                return;
            }

            // CurrentFileNode is set before the fetch, so retries and reports target the new file
            // even when loading fails.
            CurrentFileNode = fileNode;
            WindowTitle = fileNode.FileName;
            // Cleared again in finally, which covers the early returns and exceptions below;
            // ShowError also clears it.
            IsLoading = true;
            ErrorMessage = null;

            try
            {
                // 判断是否为音频文件
                if (IsAudioFile(fileNode.FileName))
                {
                    // 使用音频API获取播放地址
                    var result = await _fileService.GetAudioPlayUrlAsync(fileNode.PickCode);
                    // On success only VideoUrl is set. The audio branch fills no definitions,
                    // tracks or subtitles, restores no position and starts no report timer.
                    if (result.Success && result.Data != null)
                    {
                        // The ?? covers only null, so an empty AudioUrl is caught by the empty
                        // check that follows.
                        VideoUrl = result.Data.AudioUrl ?? result.Data.Url;
                        if (string.IsNullOrEmpty(VideoUrl))
                        {
                            ShowError("音频地址为空");
                            return;
                        }
                    }
                    else
                    {
                        ShowError(result.ErrorMessage ?? "无法获取音频播放地址");
                        return;
                    }
                }
                else
                {
                    // 使用视频API获取播放地址
                    var result = await _fileService.GetVideoPlayUrlProApiAsync(fileNode.PickCode);
                    // Definitions and tracks are parsed before VideoUrl is assigned, so the
                    // selections and their current-bitrate and current-track markers are already
                    // in place when the URL change is raised.
                    if (result.Success && result.Data != null)
                    {
                        _currentVideoPlayInfo = result.Data;
                        ParseAvailableDefinitions(result.Data);
                        ParseAvailableAudioTracks(result.Data);
                        VideoUrl = result.Data.VideoUrl;
                        Token = result.Data.Token;
                        TokenTime = result.Data.TokenTime;
                        
                        // An empty URL returns before subtitles, position restore and timer start;
                        // finally still clears IsLoading.
                        if (string.IsNullOrEmpty(VideoUrl))
                        {
                            ShowError("视频地址为空");
                            return;
                        }

                        // 加载字幕
                        await LoadSubtitlesAsync(fileNode);

                        // 尝试恢复播放位置
                        await RestorePlaybackPositionAsync(fileNode);

                        // 启动播放上报定时器（30秒上报一次）
                        StartReportTimer();
                    }
                    else
                    {
                        // The service's message is shown when present, otherwise a fixed text.
                        ShowError(result.ErrorMessage ?? "无法获取视频播放地址");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends in ShowError, including the FormatException
                // ParseAvailableDefinitions throws on a non-numeric key.
                ShowError($"加载媒体文件失败: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 解析可用清晰度列表
        /// </summary>
        private void ParseAvailableDefinitions(VideoPlayInfo videoPlayInfo)
        {
            // Cleared even when the new info has no definitions, which leaves the list empty and
            // SelectedDefinition unchanged.
            AvailableDefinitions.Clear();
            
            if (videoPlayInfo.DefinitionList != null && videoPlayInfo.DefinitionList.Count > 0)
            {
                // 按清晰度从高到低排序, 返回的HashTable列表字符串都可以int化
                var sortedList = videoPlayInfo.DefinitionList.OrderByDescending(x => int.Parse(x.Key));
                // Keys are sorted by int.Parse value, highest first; for example, "1", "4", "3"
                // become 4, 3, 1. A key that is not an integer throws FormatException.
                foreach (var item in sortedList)
                {
                    AvailableDefinitions.Add(new DefinitionItem
                    {
                        Bitrate = item.Key,  // 键是码率，作为 ComboBox 的返回值
                        Name = item.Value    // 值是清晰度名称，作为显示
                    });
                }

                if (AvailableDefinitions.Count > 0)
                {
                    // Brackets the assignment of the top entry; as an observable property, both
                    // its true and its false values are raised.
                    IsInitializingDefinitions = true;
                    SelectedDefinition = AvailableDefinitions[0];
                    // Recording this bitrate makes SwitchDefinitionAsync return early for the
                    // selected entry, so choosing the playing definition reloads nothing.
                    _currentPlayingDefinitionBitrate = SelectedDefinition.Bitrate;
                    IsInitializingDefinitions = false;
                }
            }
        }
        
        /// <summary>
        /// 解析可用音轨列表
        /// </summary>
        private void ParseAvailableAudioTracks(VideoPlayInfo videoPlayInfo)
        {
            // Cleared even when the new info has no tracks; in that case SelectedAudioTrack and
            // the playing index keep their previous values.
            AvailableAudioTracks.Clear();
            
            if (videoPlayInfo.MultitrackList != null && videoPlayInfo.MultitrackList.Count > 0)
            {
                foreach (var track in videoPlayInfo.MultitrackList)
                {
                    AvailableAudioTracks.Add(track);
                }

                IsInitializingAudioTracks = true;
                // The track the service flags as current is chosen; otherwise the first track is
                // used.
                SelectedAudioTrack = AvailableAudioTracks.FirstOrDefault(t => t.IsCurrentSelected);
                if (SelectedAudioTrack == null && AvailableAudioTracks.Count > 0)
                {
                    SelectedAudioTrack = AvailableAudioTracks[0];
                }


                // This list index later becomes audio_track in URLs; for example, a flagged third
                // track gives 2.
                _currentPlayingAudioTrackIndex = SelectedAudioTrack != null ? AvailableAudioTracks.IndexOf(SelectedAudioTrack) : 0;
                IsInitializingAudioTracks = false;
            }
        }

        /// <summary>
        /// 切换清晰度
        /// </summary>
        [RelayCommand]
        private async Task SwitchDefinitionAsync(DefinitionItem definition)
        {
            // Ignores calls while another definition switch is still awaiting, so two reloads
            // cannot interleave.
            if (_isSwitchingDefinition)
            {
                return;
            }
            
            if (definition == null || CurrentFileNode == null) return;
            
            // 防止AvaloniaUI Slider初始化时触发事件：只有真正切换码率时才重新加载视频
            if (definition.Bitrate == _currentPlayingDefinitionBitrate)
            {
                return;
            }
            
            // 保存当前播放状态
            double currentPosition = Position;
            // Position and play state are captured before any await, so they describe the video
            // being replaced.
            bool wasPlaying = IsPlaying;

            // Set only after the early returns. Finally resets it on every exit from the try,
            // including the returns inside it.
            _isSwitchingDefinition = true;
	
            try
            {
                string? newVideoUrl = null;

                // 首先尝试从视频播放信息中获取该清晰度的地址
                string definitionKey = definition.Bitrate;
                // The cached per-definition map avoids a network call. Only a missing entry
                // triggers the API request, which carries the current track index (null when
                // negative) and the wanted bitrate.
                if (_currentVideoPlayInfo?.VideoUrlByDefinition != null && 
                    _currentVideoPlayInfo.VideoUrlByDefinition.TryGetValue(definitionKey, out var definitionUrl))
                {
                    newVideoUrl = definitionUrl;
                }
                else
                {
                    // 回退：调用API获取新的播放地址
                    var result = await _fileService.GetVideoPlayUrlProApiAsync(CurrentFileNode.PickCode, null, _currentPlayingAudioTrackIndex < 0 ? (int?)null : _currentPlayingAudioTrackIndex, definition.Bitrate);
                    if (!result.Success || result.Data == null)
                    {
                        ShowError($"切换清晰度失败: {result.ErrorMessage}");
                        return;
                    }

                    // The new info replaces the cache, so later switches and audio track changes
                    // read its map.
                    _currentVideoPlayInfo = result.Data;
                    
                    // 尝试从视频URL映射中获取指定清晰度的链接
                    if (result.Data.VideoUrlByDefinition != null && 
                        result.Data.VideoUrlByDefinition.TryGetValue(definitionKey, out var newDefinitionUrl))
                    {
                        newVideoUrl = newDefinitionUrl;
                    }
                    else
                    {
                        // 最后回退到默认视频地址
                        newVideoUrl = result.Data.VideoUrl;
                    }
                }

                // Reached when the chosen source gave no usable address: a map entry that is
                // empty, or an empty fallback VideoUrl.
                if (string.IsNullOrEmpty(newVideoUrl))
                {
                    ShowError($"无法获取该清晰度的播放地址");
                    return;
                }

                // 如果当前有音轨被选中（索引大于0），需要拼接 audio_track 参数
                if (_currentPlayingAudioTrackIndex > 0)
                {
                    // Index 0 adds nothing, and a higher index is appended as a query parameter;
                    // for example, index 2 adds "&audio_track=2" to the URL.
                    newVideoUrl += $"&audio_track={_currentPlayingAudioTrackIndex}";
                }

                // 保存切换前的播放位置
                PendingSeekPosition = currentPosition;

                // 更新当前播放的清晰度码率
                _currentPlayingDefinitionBitrate = definition.Bitrate;

                // 先清空视频URL再重新设置，强制View重新加载
                VideoUrl = null;
                // The generated setter skips equal values, so assigning null first makes the new
                // URL raise a change even when it matches the old one.
                VideoUrl = newVideoUrl;

                // 如果之前正在播放，继续播放
                if (wasPlaying)
                {
                    // Only set when the old video was playing; otherwise IsPlaying is left as it
                    // was.
                    IsPlaying = true;
                }
            }
            catch (Exception ex)
            {
                ShowError($"切换清晰度失败: {ex.Message}");
            }
            finally
            {
                _isSwitchingDefinition = false;
            }
        }
        
        /// <summary>
        /// 切换音轨
        /// </summary>
        [RelayCommand]
        private async Task SwitchAudioTrackAsync(MultitrackInfo track)
        {
            // 防止重复切换
            if (_isSwitchingAudioTrack)
            {
                // Calls during a running switch return at once.
                return;
            }
            
            if (track == null || CurrentFileNode == null) return;
            
            // 获取该音轨在列表中的索引
            int trackIndex = AvailableAudioTracks.IndexOf(track);
            // A track not in AvailableAudioTracks has no index to send, so it is ignored.
            if (trackIndex < 0) return;
            
            // 防止赋值时触发 Changed 事件：只有真正切换音轨时才重新加载
            if (trackIndex == _currentPlayingAudioTrackIndex)
            {
                // Choosing the track that is already playing reloads nothing.
                return;
            }
            
            // 保存当前播放状态
            double currentPosition = Position;
            // Captured before the URL changes, so the view can return to this fraction through
            // PendingSeekPosition.
            bool wasPlaying = IsPlaying;
            
            _isSwitchingAudioTrack = true;
            
            try
            {
                // 获取当前清晰度的视频播放地址
                string? baseVideoUrl = null;
                // The preferred base is the cached URL for the definition that is playing now.
                if (_currentVideoPlayInfo?.VideoUrlByDefinition != null && 
                    !string.IsNullOrEmpty(_currentPlayingDefinitionBitrate) &&
                    _currentVideoPlayInfo.VideoUrlByDefinition.TryGetValue(_currentPlayingDefinitionBitrate, out var definitionUrl))
                {
                    baseVideoUrl = definitionUrl;
                }
                else
                {
                    // 使用当前 VideoUrl
                    baseVideoUrl = VideoUrl ?? "";
                    // 移除已有的音轨参数
                    if (baseVideoUrl.Contains("&audio_track="))
                    {
                        // Otherwise the current URL is reused after every "&audio_track=" followed
                        // by digits is removed; for example, a URL ending "&audio_track=2" loses
                        // that suffix before the new index is added.
                        baseVideoUrl = System.Text.RegularExpressions.Regex.Replace(baseVideoUrl, @"&audio_track=\d+", "");
                    }
                }
                
                // 保存切换前的播放位置
                PendingSeekPosition = currentPosition;
                
                // 更新当前播放的音轨索引
                _currentPlayingAudioTrackIndex = trackIndex;
                
                // 拼接音轨参数
                string newVideoUrl;
                // Index 0 keeps the base URL unchanged; for example, index 1 appends
                // "&audio_track=1".
                if (trackIndex > 0)
                {
                    newVideoUrl = baseVideoUrl + $"&audio_track={trackIndex}";
                }
                else
                {
                    newVideoUrl = baseVideoUrl;
                }
                
                // 刷新视频播放
                VideoUrl = null;
                // Assigning null first, as in SwitchDefinitionAsync, makes the new URL raise a
                // change for the view.
                VideoUrl = newVideoUrl;
                
                // 如果之前正在播放，继续播放
                if (wasPlaying)
                {
                    IsPlaying = true;
                }
            }
            catch (Exception ex)
            {
                ShowError($"切换音轨失败: {ex.Message}");
            }
            finally
            {
                _isSwitchingAudioTrack = false;
            }
        }

        /// <summary>
        /// 判断是否为音频文件
        /// </summary>
        private bool IsAudioFile(string fileName)
        {
            // Lowercasing makes the match case-insensitive, so "Song.FLAC" counts as audio. A name
            // without an extension gives an empty string and is treated as video.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            return extension switch
            {
                ".mp3" or ".wav" or ".aac" or ".m4a" or ".wma" or ".ogg" or ".ape" or
                ".flac" => true,
                _ => false
            };
        }

        /// <summary>
        /// 播放/暂停切换
        /// </summary>
        [RelayCommand]
        private void PlayPause()
        {
            // The report timer follows the play state; StartReportTimer does nothing outside the
            // reporting modules.
            IsPlaying = !IsPlaying;
            
            // 播放/暂停时启动/停止定时器
            if (IsPlaying)
            {
                StartReportTimer();
            }
            else
            {
                StopReportTimer();
            }
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        [RelayCommand]
        private void Stop()
        {
            // Resets the position to the start and halts reporting, but raises no
            // UserSeekRequested for the view.
            IsPlaying = false;
            Position = 0;
            CurrentTime = TimeSpan.Zero;
            
            // 停止定时器
            StopReportTimer();
        }

        /// <summary>
        /// 切换全屏
        /// </summary>
        [RelayCommand]
        private void ToggleFullScreen()
        {
            IsFullScreen = !IsFullScreen;
        }

        /// <summary>
        /// 切换控制面板显示
        /// </summary>
        [RelayCommand]
        private void ToggleControls()
        {
            ControlsVisible = !ControlsVisible;
        }

        /// <summary>
        /// 增加音量
        /// </summary>
        [RelayCommand]
        private void VolumeUp()
        {
            // Steps of 0.1 capped at 1.0; for example, 0.95 becomes 1.0.
            Volume = Math.Min(1.0, Volume + 0.1);
        }

        /// <summary>
        /// 减少音量
        /// </summary>
        [RelayCommand]
        private void VolumeDown()
        {
            // Floors at 0.0; for example, 0.05 becomes 0.0.
            Volume = Math.Max(0.0, Volume - 0.1);
        }

        /// <summary>
        /// 静音切换
        /// </summary>
        [RelayCommand]
        private void ToggleMute()
        {
            // Any nonzero volume mutes. Unmuting returns to 0.5, since no earlier level is stored.
            Volume = Volume > 0 ? 0 : 0.5;
        }

        /// <summary>
        /// 快进10秒
        /// </summary>
        [RelayCommand]
        private void SeekForward()
        {
            // Needs a known duration to turn seconds into a fraction. For example, at 50 s of 200
            // s the target is 60/200 = 0.3, and near the end it is capped at 1.
            if (Duration.TotalSeconds > 0)
            {
                var newTime = CurrentTime.Add(TimeSpan.FromSeconds(10));
                var newPosition = Math.Min(newTime.TotalSeconds / Duration.TotalSeconds, 1);
                SeekToPosition(newPosition);
            }
        }

        /// <summary>
        /// 快退10秒
        /// </summary>
        [RelayCommand]
        private void SeekBackward()
        {
            // At 5 s of 200 s the target -5/200 is raised to 0, so seeking back stops at the
            // start.
            if (Duration.TotalSeconds > 0)
            {
                var newTime = CurrentTime.Subtract(TimeSpan.FromSeconds(10));
                var newPosition = Math.Max(newTime.TotalSeconds / Duration.TotalSeconds, 0);
                SeekToPosition(newPosition);
            }
        }

        /// <summary>
        /// 改变播放倍速
        /// </summary>
        [RelayCommand]
        private void ChangePlaybackSpeed(PlaybackSpeedItem? speedItem)
        {
            // A null item leaves the speed unchanged.
            if (speedItem == null) return;
            PlaybackSpeed = speedItem.Speed;
        }

        #region 字幕相关方法

        /// <summary>
        /// 加载字幕（包括115官方字幕和同目录下的外挂字幕）
        /// </summary>
        private async Task LoadSubtitlesAsync(FileNode fileNode)
        {
            // Both lists and the shown text are reset before any request, so lines from the
            // previous file cannot be shown.
            AvailableSubtitles.Clear();
            _subtitleItems.Clear();
            CurrentSubtitleText = string.Empty;

            try
            {
                // 1. 加载115官方字幕
                var subtitleResponse = await _fileService.GetSubtitleListAsync(fileNode.PickCode);
                SubtitleInfo? autoSelectSubtitle = null;

                // Service subtitles are listed first, in the order returned.
                if (subtitleResponse.Success && subtitleResponse.Data != null)
                {
                    foreach (var subtitle in subtitleResponse.Data.Subtitles)
                    {
                        AvailableSubtitles.Add(subtitle);
                    }

                    if (subtitleResponse.Data.AutoloadSubtitle != null)
                    {
                        // The autoload entry is matched by Sid so the list's own instance is
                        // preferred; the autoload object itself is the fallback.
                        autoSelectSubtitle = subtitleResponse.Data.Subtitles
                            .FirstOrDefault(s => s.Sid == subtitleResponse.Data.AutoloadSubtitle.Sid) ?? subtitleResponse.Data.AutoloadSubtitle;
                    }
                }

                // 2. 加载同目录下的外挂字幕文件
                if (_filesInDirectory != null && _filesInDirectory.Count > 0)
                {
                    // A sibling matches when its base name contains the video's base name,
                    // ignoring case; for example, video "Ep01.mkv" matches "ep01.chs.srt".
                    var videoNameWithoutExt = Path.GetFileNameWithoutExtension(fileNode.FileName);
                    var subtitleExtensions = new[] { ".srt", ".ass", ".ssa", ".vtt" };

                    foreach (var file in _filesInDirectory)
                    {
                        if (file.IsDirectory) continue;

                        var fileExt = Path.GetExtension(file.FileName).ToLowerInvariant();
                        // Only .srt, .ass, .ssa and .vtt files are considered, compared after
                        // lowercasing.
                        if (subtitleExtensions.Contains(fileExt))
                        {
                            var subtitleNameWithoutExt = Path.GetFileNameWithoutExtension(file.FileName);
                            if (subtitleNameWithoutExt.Contains(videoNameWithoutExt, StringComparison.OrdinalIgnoreCase))
                            {
                                // A file whose Sha1 equals that of an entry already listed is
                                // skipped.
                                if (!AvailableSubtitles.Any(s => s.Sha1 == file.Sha1))
                                {
                                    // Each match costs one download-URL request, and a failed
                                    // request drops that file without an error.
                                    var urlResponse = await _fileService.GetDownloadUrlAsync(file.PickCode);
                                    if (urlResponse.Success && !string.IsNullOrEmpty(urlResponse.Data))
                                    {
                                        var externalSubtitle = new SubtitleInfo
                                        {
                                            Name = file.FileName,
                                            Title = file.FileName,
                                            Url = urlResponse.Data,
                                            Format = fileExt.TrimStart('.'),
                                            Language = DetectLanguageFromFileName(file.FileName),
                                            PickCode = file.PickCode,
                                            Sha1 = file.Sha1,
                                            IsEnabled = false,
                                            IsExternal = true
                                        };
                                        AvailableSubtitles.Add(externalSubtitle);
                                    }
                                }
                            }
                        }
                    }
                }

                if (AvailableSubtitles.Count > 0)
                {
                    if (autoSelectSubtitle != null)
                    {
                        // The autoload choice is looked up again by Sid in the final list; if it
                        // is absent, the first entry is used.
                        SelectedSubtitle = AvailableSubtitles.FirstOrDefault(s => s.Sid == autoSelectSubtitle.Sid) ?? AvailableSubtitles[0];
                    }
                    else
                    {
                        SelectedSubtitle = AvailableSubtitles[0];
                    }
                    // Content is loaded for the selection, so a file opens with subtitles shown
                    // whenever the chosen one parses.
                    await LoadSubtitleContentAsync(SelectedSubtitle);
                }
            }
            catch (Exception)
            {
                // 加载字幕失败不影响正常播放
            }
        }

        /// <summary>
        /// 加载字幕内容
        /// </summary>
        private async Task LoadSubtitleContentAsync(SubtitleInfo subtitle)
        {
            // 清空之前的字幕内容
            _subtitleItems.Clear();
            // Clearing before the checks means a failed or empty load leaves no stale lines.
            CurrentSubtitleText = string.Empty;

            // A subtitle with neither a URL nor a local path cannot be read, so subtitles are
            // switched off.
            if (subtitle == null || (string.IsNullOrEmpty(subtitle.Url) && string.IsNullOrEmpty(subtitle.LocalPath)))
            {
                IsSubtitleEnabled = false;
                return;
            }

            try
            {
                // A subtitle loaded from this computer is read from its LocalPath.
                var contentResponse = string.IsNullOrEmpty(subtitle.LocalPath)
                    ? await _fileService.GetSubtitleContentAsync(subtitle.Url)
                    : new ApiResponse<string> { Success = true, Data = await File.ReadAllTextAsync(subtitle.LocalPath) };
                // A failed response or an empty body turns subtitles off without parsing.
                if (contentResponse.Success && !string.IsNullOrEmpty(contentResponse.Data))
                {
                    // 优先使用API返回的格式，如果为空则从URL推断
                    var format = subtitle.Format;
                    if (string.IsNullOrEmpty(format))
                    {
                        // For a local file with no Format, Url is null, so the inference throws
                        // inside its try and returns null.
                        format = DetectSubtitleFormatFromUrl(subtitle.Url);
                    }
                    // The parsed list replaces the field, and subtitles turn on only when at least
                    // one item was parsed.
                    _subtitleItems = _subtitleParser.Parse(contentResponse.Data, format);
                    IsSubtitleEnabled = _subtitleItems.Count > 0;
                }
                else
                {
                    IsSubtitleEnabled = false;
                }
            }
            catch (Exception)
            {
                // Read, download and parse errors all switch subtitles off.
                IsSubtitleEnabled = false;
            }
        }

        /// <summary>
        /// 从字幕URL推断字幕格式
        /// </summary>
        private string? DetectSubtitleFormatFromUrl(string url)
        {
            try
            {
                // new Uri throws for null or relative strings, and the catch turns that into null.
                var uri = new Uri(url);
                // The path's extension is checked first; for example, a path ending "x.ASS" gives
                // "ass".
                var extension = Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLowerInvariant();
                if (new[] { "srt", "ass", "ssa", "vtt" }.Contains(extension))
                {
                    return extension;
                }

                // 对于115官方字幕URL，格式参数在query string中
                var query = uri.Query;
                // Query checks run in the order srt, ass, ssa, vtt, and the first "type=" match
                // wins.
                if (!string.IsNullOrEmpty(query))
                {
                    // 115官方字幕URL格式: ?type=srt 或 ?type=ass
                    if (query.Contains("type=srt", StringComparison.OrdinalIgnoreCase)) return "srt";
                    if (query.Contains("type=ass", StringComparison.OrdinalIgnoreCase)) return "ass";
                    if (query.Contains("type=ssa", StringComparison.OrdinalIgnoreCase)) return "ssa";
                    if (query.Contains("type=vtt", StringComparison.OrdinalIgnoreCase)) return "vtt";
                }

                // Null is passed on to the parser as the format.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 更新当前字幕文本（根据播放位置）
        /// </summary>
        public void UpdateSubtitleText(double currentTimeSeconds)
        {
            // With subtitles off or nothing parsed, the text is cleared once and later calls
            // return without assigning.
            if (!IsSubtitleEnabled || _subtitleItems.Count == 0)
            {
                if (!string.IsNullOrEmpty(CurrentSubtitleText))
                {
                    CurrentSubtitleText = string.Empty;
                }
                return;
            }

            // The lookup receives the raw playback time and, as a separate argument, the sync
            // offset accumulated by AdjustSubtitleSync.
            var subtitleText = SubtitleParserService.GetSubtitleForTime(_subtitleItems, currentTimeSeconds, _subtitleSyncOffset);

            _subtitleDebugCounter++;

            // Assigning only when the text differs skips the setter on position ticks where the
            // same line stays shown.
            if (CurrentSubtitleText != subtitleText)
            {
                CurrentSubtitleText = subtitleText;
            }
        }

        /// <summary>
        /// 调整字幕同步偏移量
        /// </summary>
        /// <param name="offsetSeconds">偏移量（秒），正数字幕延后，负数字幕提前</param>
        [RelayCommand]
        public void AdjustSubtitleSync(double offsetSeconds)
        {
            // Offsets accumulate, so +0.5 then -0.2 leaves 0.3 s. The new value takes effect at
            // the next UpdateSubtitleText call.
            _subtitleSyncOffset += offsetSeconds;
        }

        /// <summary>
        /// 从文件名检测语言
        /// </summary>
        private string DetectLanguageFromFileName(string fileName)
        {
            // Checks run in a fixed order and the first match wins; for example,
            // "movie.chs.eng.srt" gives 简体中文 because the Chinese check comes first. The short
            // codes are plain substring tests, not whole-word matches.
            var lowerName = fileName.ToLowerInvariant();

            // 常见语言标识
            if (lowerName.Contains("chs") || lowerName.Contains("zh-cn") || lowerName.Contains("简体") || lowerName.Contains("简中"))
                return "简体中文";
            if (lowerName.Contains("cht") || lowerName.Contains("zh-tw") || lowerName.Contains("繁体") || lowerName.Contains("繁中"))
                return "繁体中文";
            if (lowerName.Contains("eng") || lowerName.Contains("en"))
                return "English";
            if (lowerName.Contains("jpn") || lowerName.Contains("ja"))
                return "日本語";
            if (lowerName.Contains("kor") || lowerName.Contains("ko"))
                return "한국어";

            return "未知";
        }

        /// <summary>
        /// 选择字幕
        /// </summary>
        [RelayCommand]
        private async Task SelectSubtitleAsync(SubtitleInfo? subtitle)
        {
            // A null choice turns subtitles off and drops the parsed lines.
            if (subtitle == null)
            {
                SelectedSubtitle = null;
                _subtitleItems.Clear();
                CurrentSubtitleText = string.Empty;
                IsSubtitleEnabled = false;
                return;
            }

            SelectedSubtitle = subtitle;
            // The selection is set before the content loads, so it stays selected even if loading
            // then switches subtitles off.
            await LoadSubtitleContentAsync(subtitle);
        }

        /// <summary>
        /// 切换字幕开关
        /// </summary>
        [RelayCommand]
        private void ToggleSubtitle()
        {
            // Turning on shows text again only when lines were parsed, since UpdateSubtitleText
            // also needs items.
            IsSubtitleEnabled = !IsSubtitleEnabled;
            if (!IsSubtitleEnabled)
            {
                CurrentSubtitleText = string.Empty;
            }
        }

        /// <summary>
        /// 加载外部字幕文件
        /// </summary>
        [RelayCommand]
        private async Task LoadExternalSubtitleAsync()
        {
            try
            {
                // Offers the subtitle patterns plus a catch-all entry, and at most one file can be
                // picked.
                var dialog = new FilePickerOpenOptions
                {
                    Title = "选择字幕文件",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("字幕文件")
                        {
                            Patterns = new[] { "*.srt", "*.ass", "*.ssa", "*.vtt" }
                        },
                        new FilePickerFileType("所有文件")
                        {
                            Patterns = new[] { "*.*" }
                        }
                    }
                };

                // 需要获取窗口来显示文件选择对话框
                var window = Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime
                    ? lifetime.Windows.FirstOrDefault(w => w is Views.VideoPlayerWindow)
                    : null;

                // Without a classic desktop lifetime or an open VideoPlayerWindow there is no
                // StorageProvider to use, so nothing happens.
                if (window == null) return;

                // An empty result means no file was chosen, and nothing changes.
                var result = await window.StorageProvider.OpenFilePickerAsync(dialog);
                if (result.Count > 0)
                {
                    var file = result[0];
                    // A local file gets LocalPath and no Url; LoadSubtitleContentAsync reads it from
                    // there.
                    var localPath = file.Path.LocalPath;

                    // 创建外部字幕信息并添加到可用列表
                    var externalSubtitle = new SubtitleInfo
                    {
                        Name = Path.GetFileName(localPath),
                        LocalPath = localPath,
                        Format = Path.GetExtension(localPath).TrimStart('.').ToLowerInvariant(),
                        Language = DetectLanguageFromFileName(Path.GetFileName(localPath)),
                        IsEnabled = true,
                        Url = null // 本地文件没有URL
                    };

                    // Added after the service and sibling subtitles and selected at once. Its
                    // format comes from the extension, so "film.SRT" gives "srt".
                    AvailableSubtitles.Add(externalSubtitle);
                    SelectedSubtitle = externalSubtitle;
                    await LoadSubtitleContentAsync(externalSubtitle);
                }
            }
            catch (Exception ex)
            {
                // A picker or read failure goes through ShowError, which also sets CanRetry; the
                // retry command then reloads the video.
                ShowError($"加载字幕失败: {ex.Message}");
            }
        }

        #endregion

        #region 已看进度相关方法

        /// <summary>
        /// 恢复播放位置
        /// </summary>
        private async Task RestorePlaybackPositionAsync(FileNode fileNode)
        {
            try
            {
                // Progress is one dictionary keyed by PickCode and stored as a single setting.
                var progressList = await _settingsService.GetSettingAsync<Dictionary<string, PlaybackProgress>>(PLAYBACK_PROGRESS_KEY);
                if (progressList == null) return;

                // A stored position of 5 s or less, or a PercentComplete of 95 or more, keeps
                // playback at the start.
                if (progressList.TryGetValue(fileNode.PickCode, out var progress))
                {
                    // 如果播放进度超过5秒，且不是播放完成，则跳转到该位置
                    if (progress.Position > 5 && progress.PercentComplete < 95)
                    {
                        HasRestoredPosition = true;
                        // 通过设置Position属性来跳转
                        if (progress.Duration > 0)
                        {
                            // For example, 600 s saved of 1200 s gives Position 0.5 and
                            // CurrentTime 00:10:00.
                            Position = progress.Position / progress.Duration;
                            CurrentTime = TimeSpan.FromSeconds(progress.Position);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 恢复播放位置失败不影响正常播放
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// 保存播放位置
        /// </summary>
        public async Task SavePlaybackPositionAsync()
        {
            if (CurrentFileNode == null) return;

            // 还没有加载到视频信息，不保存
            if (Duration.TotalSeconds <= 0) return;

            try
            {
                // The dictionary is read, changed and written back whole; a missing setting starts
                // an empty one.
                var progressList = await _settingsService.GetSettingAsync<Dictionary<string, PlaybackProgress>>(PLAYBACK_PROGRESS_KEY) 
                    ?? new Dictionary<string, PlaybackProgress>();

                var progress = new PlaybackProgress
                {
                    FileIdentifier = CurrentFileNode.PickCode,
                    Position = CurrentTime.TotalSeconds,
                    Duration = Duration.TotalSeconds,
                    LastPlayedTime = DateTime.Now
                };

                // Indexing by PickCode replaces the earlier entry for the same file.
                progressList[CurrentFileNode.PickCode] = progress;

                // 只保留最近100条记录
                if (progressList.Count > 100)
                {
                    // Above 100 entries the oldest by LastPlayedTime are removed, so 103 entries
                    // lose their 3 oldest. The entry just written carries DateTime.Now and sorts
                    // last.
                    var oldestKeys = progressList
                        .OrderBy(x => x.Value.LastPlayedTime)
                        .Take(progressList.Count - 100)
                        .Select(x => x.Key)
                        .ToList();

                    foreach (var key in oldestKeys)
                    {
                        progressList.Remove(key);
                    }
                }

                await _settingsService.SaveSettingAsync(PLAYBACK_PROGRESS_KEY, progressList);
            }
            catch (Exception)
            {
                // 保存播放位置失败不影响正常播放
            }
        }

        #endregion

        #region 错误处理和重试机制

        /// <summary>
        /// 是否可以重试
        /// </summary>
        [ObservableProperty]
        private bool _canRetry;

        /// <summary>
        /// 显示错误信息
        /// </summary>
        private void ShowError(string message)
        {
            // Also clears IsLoading and turns on CanRetry, so every failure path leaves the window
            // ready for RetryLoadAsync.
            ErrorMessage = message;
            IsLoading = false;
            CanRetry = true;
        }

        /// <summary>
        /// 重试加载
        /// </summary>
        [RelayCommand]
        public async Task RetryLoadAsync()
        {
            // Clears the error state and runs the full load path again for the same file,
            // including subtitles and position restore for video.
            if (CurrentFileNode == null) return;
            CanRetry = false;
            ErrorMessage = null;
            await LoadVideoAsync(CurrentFileNode);
        }

        /// <summary>
        /// 从Cookie中提取UID
        /// </summary>
        private string ExtractUidFromCookie(string cookie)
        {
            if (string.IsNullOrEmpty(cookie)) return string.Empty;
            
            var parts = cookie.Split(';');
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                var keyValue = trimmed.Split('=', 2);
                if (keyValue.Length == 2 && keyValue[0] == "UID")
                {
                    return keyValue[1];
                }
            }
            return string.Empty;
        }

        #endregion

        #region 选集功能相关字段

        /// <summary>
        /// 选集列表（当前文件夹下的所有视频文件）
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<FileNode> _episodeList = new();

        /// <summary>
        /// 当前文件的同级文件列表
        /// </summary>
        private List<FileNode> _filesInDirectory = new();

        /// <summary>
        /// 首次播放的文件（循环结束标记）
        /// </summary>
        [ObservableProperty]
        private FileNode? _firstPlayedFile;

        /// <summary>
        /// 标记是否已完成一轮播放
        /// </summary>
        [ObservableProperty]
        private bool _hasCompletedOneLoop;

        /// <summary>
        /// 选集列表是否可见
        /// </summary>
        [ObservableProperty]
        private bool _isEpisodeListVisible;

        /// <summary>
        /// 当前选中的倍速项
        /// </summary>
        [ObservableProperty]
        private PlaybackSpeedItem? _selectedPlaybackSpeedItem;

        /// <summary>
        /// 标记是否已恢复播放位置
        /// </summary>
        [ObservableProperty]
        private bool _hasRestoredPosition;

        /// <summary>
        /// 标记是否正在初始化（防止初始化时触发清晰度切换）
        /// </summary>
        [ObservableProperty]
        private bool _isInitializingDefinitions;

        /// <summary>
        /// 来源模块（用于判断是否需要上报播放历史）
        /// </summary>
        [ObservableProperty]
        private NavigationModule? _sourceModule;

        #endregion

        #region 选集功能相关方法

        /// <summary>
        /// 从当前目录加载视频文件作为选集
        /// </summary>
        private void LoadVideoFilesFromDirectory()
        {
            // Cleared first so the list reflects only the latest sibling list.
            EpisodeList.Clear();

            if (_filesInDirectory == null || _filesInDirectory.Count == 0)
            {
                return;
            }

            // Extensions are compared without the dot and in lower case, so "EP01.MKV" is
            // included. Audio extensions are not in this list.
            var videoExtensions = new[] { "mp4", "avi", "mkv", "mov", "wmv", "flv", "m4v", "mpg", "mpeg", "webm" };

            // Directories are excluded, and the order is by file name through the comparer that
            // WithNaturalSort returns on an ordinal, case-insensitive base.
            var videoFiles = _filesInDirectory
                .Where(f => !f.IsDirectory && videoExtensions.Contains(Path.GetExtension(f.FileName).TrimStart('.').ToLowerInvariant()))
                .OrderBy(f => f.FileName, StringComparer.OrdinalIgnoreCase.WithNaturalSort())
                .ToList();

            foreach (var file in videoFiles)
            {
                EpisodeList.Add(file);
            }
        }

        /// <summary>
        /// 切换选集列表可见性
        /// </summary>
        [RelayCommand]
        private void ToggleEpisodeList()
        {
            IsEpisodeListVisible = !IsEpisodeListVisible;
        }

        /// <summary>
        /// 播放上一部视频
        /// </summary>
        [RelayCommand]
        private async Task PlayPreviousVideoAsync()
        {
            if (EpisodeList.Count == 0) return;

            // The current file is found by FileId. When it is not in the list, IndexOf receives
            // null and returns -1, so nothing happens.
            var currentIndex = EpisodeList.IndexOf(EpisodeList.FirstOrDefault(f => f.FileId == CurrentFileNode?.FileId)!);
            if (currentIndex == -1) return;

            var prevIndex = currentIndex - 1;
            if (prevIndex < 0)
            {
                // Before the first entry the choice wraps to the last; for example, index 0 of 3
                // goes to 2.
                prevIndex = EpisodeList.Count - 1;
            }

            var prevFile = EpisodeList[prevIndex];
            // A manual jump restarts the loop, so auto-play then runs until it comes back to this
            // file.
            FirstPlayedFile = prevFile;
            HasCompletedOneLoop = false;
            await SwitchToVideoAsync(prevFile);
        }

        /// <summary>
        /// 播放下一部视频
        /// </summary>
        [RelayCommand]
        private async Task PlayNextVideoAsync()
        {
            if (EpisodeList.Count == 0) return;

            var currentIndex = EpisodeList.IndexOf(EpisodeList.FirstOrDefault(f => f.FileId == CurrentFileNode?.FileId)!);
            if (currentIndex == -1) return;

            var nextIndex = currentIndex + 1;
            if (nextIndex >= EpisodeList.Count)
            {
                // After the last entry the choice wraps to the first; for example, index 2 of 3
                // goes to 0.
                nextIndex = 0;
            }

            var nextFile = EpisodeList[nextIndex];
            FirstPlayedFile = nextFile;
            HasCompletedOneLoop = false;
            await SwitchToVideoAsync(nextFile);
        }

        /// <summary>
        /// 播放结束时自动播放下一集（与"上一个/下一个"逻辑一致，使用 EpisodeList）
        /// </summary>
        public async Task AutoPlayNextVideoAsync()
        {
            // EpisodeList 为空时直接返回（播放列表为空）
            if (EpisodeList.Count == 0)
            {
                return;
            }

            // 如果 EpisodeList 只有一个文件，不自动循环
            if (EpisodeList.Count <= 1)
            {
                // A single file has no next entry but itself, so it is not replayed.
                return;
            }

            var currentIndex = EpisodeList.IndexOf(EpisodeList.FirstOrDefault(f => f.FileId == CurrentFileNode?.FileId)!);
            if (currentIndex == -1) return;

            // The modulo wraps past the end, so index 2 of 3 gives 0.
            var nextIndex = (currentIndex + 1) % EpisodeList.Count;
            // 下一个就是最开始播放的视频（不论在列表何处）时已播放完一轮，停止自动播放。
            // For example, starting at entry 1 of 3 plays 1, 2, 0 and stops.
            if (EpisodeList[nextIndex].FileId == FirstPlayedFile?.FileId)
            {
                // The loop flag is set and no file loads.
                HasCompletedOneLoop = true;
                return;
            }

            var nextFile = EpisodeList[nextIndex];
            await SwitchToVideoAsync(nextFile);
        }

        /// <summary>
        /// 切换到指定视频
        /// </summary>
        private async Task SwitchToVideoAsync(FileNode fileNode)
        {
            // LoadVideoAsync sets the title too; setting it here updates the window before the
            // await.
            WindowTitle = fileNode.FileName;
            await LoadVideoAsync(fileNode);
        }

        /// <summary>
        /// 播放选集列表中的指定视频
        /// </summary>
        [RelayCommand]
        private async Task PlayEpisodeAsync(FileNode fileNode)
        {
            // Choosing the file that is already playing does nothing, so the list cannot restart
            // it.
            if (fileNode == null || fileNode.FileId == CurrentFileNode?.FileId)
            {
                return;
            }
            
            FirstPlayedFile = fileNode;
            HasCompletedOneLoop = false;
            await SwitchToVideoAsync(fileNode);
        }

        #endregion

        /// <summary>
        /// 清晰度选项
        /// </summary>
        public class DefinitionItem
        {
            /// <summary>
            /// Read-only copy of Name.
            /// </summary>
            public string DisplayName => Name;

            /// <summary>
            /// The definition map's key as a string. It is compared by value with the playing
            /// bitrate and passed to the service on a switch.
            /// </summary>
            public string Bitrate { get; set; } = "";

            public string Name { get; set; } = "";
        }

        /// <summary>
        /// 倍速选项
        /// </summary>
        public class PlaybackSpeedItem
        {
            /// <summary>
            /// Value copied into PlaybackSpeed by ChangePlaybackSpeed, for example 1.25.
            /// </summary>
            public double Speed { get; set; }

            public string DisplayName { get; set; } = "";
        }
    }
}
