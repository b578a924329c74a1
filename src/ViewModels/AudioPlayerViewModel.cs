/*
 * Drives an audio player window by keeping a playlist, asking the file service for a playable URL
 * for the current track, handing that URL to the playback engine and mirroring the engine's time
 * and duration into bindable properties. Engine events are posted to the UI thread, and the end of
 * a track reports completion and then advances according to the loop mode. Position is a 0–1
 * fraction of Duration, and the flags _isSeeking and _isUpdatingPositionFromTimer decide whether a
 * change to it is sent back to the engine as a seek. While a track plays, a 30-second timer
 * reports progress to the file service, but only when SourceModule is the all-files or
 * starred-files module. Volume and loop mode are read from settings at construction, and
 * SaveSettingsAsync writes them back together with the playlist and position.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class AudioPlayerViewModel : ObservableObject
{
    private readonly IFileService _fileService;
    private readonly ISettingsService _settingsService;
    private readonly IAudioPlaybackService _audioPlaybackService;
    
    /// <summary>
    /// Raised by LoadCurrentTrackAsync when the URL request fails with a message that
    /// IsVipRelatedError matches; the load stops there instead of showing the generic failure text.
    /// </summary>
    public event EventHandler? VipUpgradeRequired;
    
    private DispatcherTimer? _positionTimer;

    [ObservableProperty]
    private AudioPlaylistItem? _currentTrack;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private FileNode? _currentFileNode;

    [ObservableProperty]
    private string? _audioUrl;

    /// <summary>
    /// TimeSpan's mm is the minutes component (0–59), so hours are not shown: 1:05:30 renders as
    /// 05:30.
    /// </summary>
    public string CurrentTimeText => CurrentTime.ToString(@"mm\:ss");
    /// <summary>
    /// DurationText and PositionText are not tied to Duration by an attribute, so
    /// OnDurationChanged, UpdateDuration and LoadCurrentTrackAsync raise their change notifications
    /// themselves after setting Duration.
    /// </summary>
    public string DurationText => Duration.ToString(@"mm\:ss");
    public string PositionText => $"{CurrentTimeText} / {DurationText}";

    /// <summary>
    /// Recomputed on every read; the NotifyPropertyChangedFor on _loopMode makes bindings re-read
    /// this and LoopModeTooltip, and an unknown mode falls back to the list-loop value.
    /// </summary>
    public string LoopModeIcon => LoopMode switch
    {
        LoopMode.None => "➡",
        LoopMode.Single => "🔂",
        LoopMode.List => "🔁",
        LoopMode.Shuffle => "🔀",
        _ => "🔁"
    };

    public string LoopModeTooltip => LoopMode switch
    {
        LoopMode.None => "不循环",
        LoopMode.Single => "单曲循环",
        LoopMode.List => "列表循环",
        LoopMode.Shuffle => "随机播放",
        _ => "列表循环"
    };

    /// <summary>
    /// LoadAudioAsync matches entries by PickCode, while PlayTrackAsync and RemoveFromPlaylist find
    /// them by reference with IndexOf.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AudioPlaylistItem> _playlist = new();

    /// <summary>
    /// -1 means no current track; navigation code reads Playlist[CurrentTrackIndex], so the index
    /// has to be within 0..Count-1 whenever a track is being loaded.
    /// </summary>
    [ObservableProperty]
    private int _currentTrackIndex = -1;

    [ObservableProperty]
    private string? _windowTitle = "音频播放器";
    
    private Random _random = new();

    /// <summary>
    /// Kept between 0 and 1 by VolumeUp and VolumeDown; every change reaches the engine through
    /// OnVolumeChanged.
    /// </summary>
    [ObservableProperty]
    private double _volume = 0.5;

    /// <summary>
    /// Fraction of Duration from 0 to 1: 0.25 on a 4:00 track means 1:00. OnPositionChanged decides
    /// whether a new value is a drag preview, an echo from the engine or a seek.
    /// </summary>
    [ObservableProperty]
    private double _position;
    
    /// <summary>
    /// True between BeginSeek and EndSeek while the slider is dragged; engine time updates are
    /// dropped then so they don't pull the slider away from the pointer.
    /// </summary>
    private bool _isSeeking = false;
    /// <summary>
    /// Set only around the Position assignment in OnTimeChanged, so OnPositionChanged does not send
    /// the engine's own position back to it as a seek.
    /// </summary>
    private bool _isUpdatingPositionFromTimer = false;

    [ObservableProperty]
    private TimeSpan _duration = TimeSpan.Zero;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTimeText), nameof(PositionText))]
    private TimeSpan _currentTime = TimeSpan.Zero;

    [ObservableProperty]
    private bool _isMuted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LoopModeIcon), nameof(LoopModeTooltip))]
    private LoopMode _loopMode = LoopMode.List;

    [ObservableProperty]
    private bool _isPlaylistVisible = true;

    /// <summary>
    /// Once the history grows past this size, its oldest entry is dropped first.
    /// </summary>
    private const int MaxHistorySize = 20;
    /// <summary>
    /// Indices into Playlist in the order they were first played; an index is added only if not
    /// already present. Shuffle uses it to avoid repeats, and PlayPreviousAsync uses it to step
    /// back, dropping any entry that is no longer below Playlist.Count.
    /// </summary>
    private List<int> _playHistory = new();
    
    /// <summary>
    /// Only AllFiles and StarredFiles turn on progress reporting; any other value, including null,
    /// leaves every report method returning early.
    /// </summary>
    [ObservableProperty]
    private NavigationModule? _sourceModule;

    public AudioPlayerViewModel(
        IFileService fileService, 
        ISettingsService settingsService,
        IAudioPlaybackService audioPlaybackService)
    {
        _fileService = fileService;
        _settingsService = settingsService;
        _audioPlaybackService = audioPlaybackService;
        
        // Each handler posts its work to the UI thread, so it may run after the call that caused
        // the event has already returned.
        _audioPlaybackService.PlaybackEnded += OnPlaybackEnded;
        _audioPlaybackService.PlaybackError += OnPlaybackError;
        _audioPlaybackService.DurationChanged += OnDurationChanged;
        _audioPlaybackService.TimeChanged += OnTimeChanged;

        // Neither task is awaited, so the constructor returns before the engine is ready or saved
        // settings are applied; each method catches its own failures, and a saved volume applied
        // later still reaches the engine through OnVolumeChanged.
        _ = InitializeAudioEngineAsync();
        _ = LoadBasicSettingsAsync();
    }

    private async Task InitializeAudioEngineAsync()
    {
        try
        {
            // A false result and an exception both end as an ErrorMessage rather than propagating
            // out of the constructor's fire-and-forget call.
            var success = await _audioPlaybackService.InitializeAsync();
            if (!success)
            {
                ErrorMessage = "音频引擎初始化失败";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"音频引擎初始化失败: {ex.Message}";
        }
    }

    /// <summary>
    /// Engine events arrive on a LibVLC thread, so the bound properties are set on the UI thread.
    /// </summary>
    private void OnPlaybackEnded(object? sender, EventArgs e)
    {
        // The completion report runs first because it reads CurrentTrack and Duration of the track
        // that just ended; PlayNextTrackAsync then replaces CurrentTrack, and swapping the two
        // would report the next track instead.
        Dispatcher.UIThread.Post(async () =>
        {
            IsPlaying = false;
            await ReportPlaybackCompletionAsync();
            await PlayNextTrackAsync();
        });
    }

    private void OnPlaybackError(object? sender, string error)
    {
        Dispatcher.UIThread.Post(() =>
        {
            ErrorMessage = $"播放错误: {error}";
            IsPlaying = false;
        });
    }

    private void OnDurationChanged(object? sender, TimeSpan duration)
    {
        // Only a positive value arriving while Duration is still zero is taken; later reports are
        // ignored until LoadCurrentTrackAsync overwrites Duration from GetDuration for the next
        // track.
        if (duration.TotalSeconds > 0 && Duration.TotalSeconds <= 0)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Duration = duration;
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(PositionText));
            });
        }
    }

    private void OnTimeChanged(object? sender, TimeSpan currentTime)
    {
        // The flag is read here on the engine's thread before posting, so updates raised during a
        // drag are dropped rather than queued.
        if (_isSeeking)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            // Without a known duration no fraction can be formed, so neither CurrentTime nor
            // Position changes; with 30 s of 120 s, Position becomes 0.25.
            if (Duration.TotalSeconds > 0)
            {
                CurrentTime = currentTime;
                _isUpdatingPositionFromTimer = true;
                Position = currentTime.TotalSeconds / Duration.TotalSeconds;
                _isUpdatingPositionFromTimer = false;
            }
        });
    }

    private bool ShouldReportPlayback()
    {
        return SourceModule == NavigationModule.AllFiles || SourceModule == NavigationModule.StarredFiles;
    }

    private Timer? _reportTimer;
    private const int REPORT_INTERVAL_SECONDS = 30;
    private DateTime _lastReportTime = DateTime.MinValue;

    /// <summary>
    /// Any running timer is disposed first so repeated play and resume do not stack timers; the
    /// first report fires 30 s after starting, then every 30 s, on a thread-pool thread.
    /// </summary>
    private void StartReportTimer()
    {
        if (!ShouldReportPlayback())
            return;
            
        _reportTimer?.Dispose();
        _reportTimer = new Timer(async _ => await ReportPlaybackProgressAsync(), null, 
            TimeSpan.FromSeconds(REPORT_INTERVAL_SECONDS), 
            TimeSpan.FromSeconds(REPORT_INTERVAL_SECONDS));
    }

    private void StopReportTimer()
    {
        _reportTimer?.Dispose();
        _reportTimer = null;
    }

    /// <summary>
    /// Runs from the timer callback, so CurrentTrack and CurrentTime are read off the UI thread;
    /// failures are swallowed so a failed report never reaches the timer.
    /// </summary>
    private async Task ReportPlaybackProgressAsync()
    {
        if (!ShouldReportPlayback() || CurrentTrack == null)
            return;
            
        try
        {
            // The cast truncates to whole seconds: 95.8 s is sent as 95.
            long watchTime = (long)CurrentTime.TotalSeconds;
            var result = await _fileService.ReportAudioPlayAsync(CurrentTrack.PickCode, watchTime);
            if (result.Success)
            {
                _lastReportTime = DateTime.Now;
            }
        }
        catch (Exception)
        {
            // 忽略报告失败
        }
    }

    /// <summary>
    /// Sends the full Duration rather than CurrentTime so a finished track counts as fully played;
    /// it is skipped while the duration is still unknown.
    /// </summary>
    public async Task ReportPlaybackCompletionAsync()
    {
        if (!ShouldReportPlayback() || CurrentTrack == null || Duration.TotalSeconds <= 0)
            return;
            
        try
        {
            long watchTime = (long)Duration.TotalSeconds;
            await _fileService.ReportAudioPlayAsync(CurrentTrack.PickCode, watchTime);
        }
        catch (Exception)
        {
            // 忽略报告失败
        }
    }

    /// <summary>
    /// The timer is stopped before the early return so no callback fires after close even when
    /// reporting does not apply; the last known CurrentTime is then sent once.
    /// </summary>
    public async Task ReportOnCloseAsync()
    {
        StopReportTimer();
        
        if (!ShouldReportPlayback() || CurrentTrack == null)
            return;
            
        try
        {
            long watchTime = (long)CurrentTime.TotalSeconds;
            await _fileService.ReportAudioPlayAsync(CurrentTrack.PickCode, watchTime);
        }
        catch (Exception)
        {
            // 忽略报告失败
        }
    }

    private async Task LoadBasicSettingsAsync()
    {
        try
        {
            var volume = await _settingsService.GetSettingAsync<double?>("AudioPlayer_Volume");
            if (volume.HasValue)
            {
                Volume = volume.Value;
            }

            var loopMode = await _settingsService.GetSettingAsync<int?>("AudioPlayer_LoopMode");
            // A stored integer is applied only if it names a defined LoopMode, so an out-of-range
            // value leaves the List default in place.
            if (loopMode.HasValue && Enum.IsDefined(typeof(LoopMode), loopMode.Value))
            {
                LoopMode = (LoopMode)loopMode.Value;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] 加载基础设置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Besides volume and loop mode, restores the saved playlist, current index and position. The
    /// index is taken only if it falls inside the restored Playlist, and the position is read only
    /// in that case; setting Position here goes through OnPositionChanged, which forwards it to the
    /// engine.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        try
        {
            var volume = await _settingsService.GetSettingAsync<double?>("AudioPlayer_Volume");
            if (volume.HasValue)
            {
                Volume = volume.Value;
            }

            var loopMode = await _settingsService.GetSettingAsync<int?>("AudioPlayer_LoopMode");
            if (loopMode.HasValue)
            {
                LoopMode = (LoopMode)loopMode.Value;
            }

            var playlist = await _settingsService.GetSettingAsync<List<AudioPlaylistItem>?>("AudioPlayer_Playlist");
            // A missing or empty saved list leaves the current Playlist as it is.
            if (playlist != null && playlist.Any())
            {
                Playlist.Clear();
                foreach (var item in playlist)
                {
                    Playlist.Add(item);
                }
            }

            var currentIndex = await _settingsService.GetSettingAsync<int?>("AudioPlayer_CurrentIndex");
            if (currentIndex.HasValue && currentIndex.Value >= 0 && currentIndex.Value < Playlist.Count)
            {
                CurrentTrackIndex = currentIndex.Value;
                CurrentTrack = Playlist[CurrentTrackIndex];
                
                var position = await _settingsService.GetSettingAsync<double?>("AudioPlayer_Position");
                if (position.HasValue)
                {
                    Position = position.Value;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] 加载设置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the five keys LoadSettingsAsync reads, one after another; an exception skips the
    /// remaining writes and is only logged. Position is stored as the 0–1 fraction, not seconds.
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        try
        {
            await _settingsService.SaveSettingAsync("AudioPlayer_Volume", Volume);
            await _settingsService.SaveSettingAsync("AudioPlayer_LoopMode", (int)LoopMode);
            await _settingsService.SaveSettingAsync("AudioPlayer_Playlist", Playlist.ToList());
            await _settingsService.SaveSettingAsync("AudioPlayer_CurrentIndex", CurrentTrackIndex);
            await _settingsService.SaveSettingAsync("AudioPlayer_Position", Position);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] 保存设置失败: {ex.Message}");
        }
    }

    public async Task LoadAudioAsync(FileNode fileNode)
    {
        if (fileNode == null)
        {
            ShowError("文件节点为空");
            return;
        }

        // The reused player keeps its playlist: a file already in it plays from its place, another
        // one is added at the end.
        var index = Playlist.ToList().FindIndex(t => t.PickCode == fileNode.PickCode);
        // A new file is appended, so its index is the last one.
        if (index < 0)
        {
            Playlist.Add(AudioPlaylistItem.FromFileNode(fileNode));
            index = Playlist.Count - 1;
        }

        CurrentTrackIndex = index;
        CurrentTrack = Playlist[index];
        
        await LoadCurrentTrackAsync();
    }

    /// <summary>
    /// Replaces the whole playlist with the audio entries of files; startIndex is clamped against
    /// the filtered Playlist. For files [doc, a, b] with startIndex 5, Playlist is [a, b] and the
    /// index clamps to 1, so b plays; a negative startIndex clamps to 0.
    /// </summary>
    public async Task LoadPlaylistAsync(List<FileNode> files, int startIndex = 0)
    {
        if (files == null || !files.Any())
        {
            ShowError("播放列表为空");
            return;
        }

        Playlist.Clear();
        foreach (var file in files)
        {
            if (file.IsAudio)
            {
                Playlist.Add(AudioPlaylistItem.FromFileNode(file));
            }
        }

        if (!Playlist.Any())
        {
            ShowError("没有可播放的音频文件");
            return;
        }

        CurrentTrackIndex = Math.Max(0, Math.Min(startIndex, Playlist.Count - 1));
        CurrentTrack = Playlist[CurrentTrackIndex];
        
        await LoadCurrentTrackAsync();
    }

    /// <summary>
    /// Shared loader for every navigation path: callers set CurrentTrackIndex and CurrentTrack
    /// first. It stops the running track, fetches a URL, loads it into the engine, records history,
    /// starts playback and the report timer, then polls for the duration.
    /// </summary>
    private async Task LoadCurrentTrackAsync()
    {
        if (CurrentTrack == null)
        {
            ShowError("当前曲目为空");
            return;
        }

        // A paused track is not stopped here; LoadAsync replaces it directly.
        if (IsPlaying)
        {
            _audioPlaybackService.Stop();
            IsPlaying = false;
            StopReportTimer();
            StopPositionTimer();
        }

        WindowTitle = CurrentTrack.FileName;
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // ShareId is passed as 0 when it is missing or not an integer.
            var shareId = 0;
            if (!string.IsNullOrEmpty(CurrentTrack.ShareId) && int.TryParse(CurrentTrack.ShareId, out var shareIdInt))
            {
                shareId = shareIdInt;
            }

            var result = await _fileService.GetAudioPlayUrlAsync(CurrentTrack.PickCode, shareId);
            
            if (!result.Success)
            {
                if (IsVipRelatedError(result.ErrorMessage ?? ""))
                {
                    ErrorMessage = "需要升级VIP才能播放此音频";
                    IsLoading = false;
                    VipUpgradeRequired?.Invoke(this, EventArgs.Empty);
                    return;
                }
                
                ShowError($"获取音频播放地址失败: {result.ErrorMessage}");
                IsLoading = false;
                return;
            }

            if (result.Data == null)
            {
                ShowError("音频数据为空");
                IsLoading = false;
                return;
            }

            // AudioUrl is preferred; Url is used only when AudioUrl is null.
            var audioUrl = result.Data.AudioUrl ?? result.Data.Url;
            if (string.IsNullOrEmpty(audioUrl))
            {
                ShowError("音频播放地址为空");
                IsLoading = false;
                return;
            }

            AudioUrl = audioUrl;
            System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] 获取到音频地址: {AudioUrl}");

            if (!await _audioPlaybackService.LoadAsync(AudioUrl))
            {
                ShowError("音频引擎加载失败");
                IsLoading = false;
                return;
            }

            IsLoading = false;

            // History is recorded only after a successful load, so tracks that failed to load stay
            // available to shuffle. A 21st distinct index pushes out the first.
            if (!_playHistory.Contains(CurrentTrackIndex))
            {
                _playHistory.Add(CurrentTrackIndex);
                if (_playHistory.Count > MaxHistorySize)
                {
                    _playHistory.RemoveAt(0);
                }
            }

            _audioPlaybackService.Play();
            IsPlaying = true;
            StartPositionTimer();
            StartReportTimer();
            
            // Until GetDuration is read below, Duration still holds the previous track's value, so
            // OnDurationChanged ignores reports during this wait. The wait is 300 ms plus up to
            // three 500 ms retries, about 1.8 s at most; if Duration is still zero afterwards, a
            // later OnDurationChanged can still fill it in.
            await Task.Delay(300);
            
            Duration = _audioPlaybackService.GetDuration();
            if (Duration.TotalSeconds <= 0)
            {
                int retry = 0;
                while (retry < 3 && Duration.TotalSeconds <= 0)
                {
                    await Task.Delay(500);
                    Duration = _audioPlaybackService.GetDuration();
                    retry++;
                }
            }
            
            if (Duration.TotalSeconds > 0)
            {
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(PositionText));
                System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] 音频时长: {Duration} ({DurationText})");
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] 警告: 音频时长仍为0");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] 加载音频失败: {ex}");
            ShowError($"加载音频失败: {ex.Message}");
            IsLoading = false;
        }
    }

    /// <summary>
    /// The track is matched by reference; one not in Playlist is ignored.
    /// </summary>
    [RelayCommand]
    private async Task PlayTrackAsync(AudioPlaylistItem? track)
    {
        if (track == null)
            return;

        var index = Playlist.IndexOf(track);
        if (index >= 0)
        {
            CurrentTrackIndex = index;
            CurrentTrack = track;
            await LoadCurrentTrackAsync();
        }
    }

    [RelayCommand]
    private async Task PlayPreviousAsync()
    {
        if (!Playlist.Any())
            return;

        // In shuffle the last history entry is taken as the current track and removed, and the one
        // before it plays: history [4, 1, 7] with 7 playing becomes [4, 1] and plays 1, which is
        // not re-added because it is already present. With one entry or none, a random index is
        // picked, which may be the current one.
        if (LoopMode == LoopMode.Shuffle)
        {
            _playHistory.RemoveAll(i => i >= Playlist.Count);
            if (_playHistory.Count > 1)
            {
                _playHistory.RemoveAt(_playHistory.Count - 1);
                CurrentTrackIndex = _playHistory[_playHistory.Count - 1];
            }
            else
            {
                CurrentTrackIndex = _random.Next(Playlist.Count);
            }
        }
        else
        {
            // Wraps from 0 to the last track; from -1 it goes to -2 and also wraps to the last.
            // Single and None modes wrap here too.
            CurrentTrackIndex--;
            if (CurrentTrackIndex < 0)
            {
                CurrentTrackIndex = Playlist.Count - 1;
            }
        }

        CurrentTrack = Playlist[CurrentTrackIndex];
        await LoadCurrentTrackAsync();
    }

    [RelayCommand]
    private async Task PlayNextAsync()
    {
        await PlayNextTrackAsync();
    }

    /// <summary>
    /// Serves both the Next command and the end of playback, so the loop mode governs manual skips
    /// as well.
    /// </summary>
    private async Task PlayNextTrackAsync()
    {
        if (!Playlist.Any())
            return;

        switch (LoopMode)
        {
            case LoopMode.Single:
                // Setting Position to 0 passes through OnPositionChanged, which seeks the engine
                // before the same track reloads; a manual Next in this mode repeats the current
                // track.
                Position = 0;
                await LoadCurrentTrackAsync();
                break;

            case LoopMode.Shuffle:
                // An index counts as available if it is not in the history. Because the history is
                // capped at 20, a playlist longer than 20 only avoids the last 20 tracks.
                var availableIndices = Enumerable.Range(0, Playlist.Count)
                    .Where(i => !_playHistory.Contains(i))
                    .ToList();

                // Empty once every track has played in this round. Clearing the history then starts
                // a new shuffle round.
                if (!availableIndices.Any())
                {
                    _playHistory.Clear();
                    availableIndices = Enumerable.Range(0, Playlist.Count).ToList();
                }

                // Picks uniformly among the unplayed indices: with 5 tracks and history [0, 3], it
                // chooses from 1, 2 and 4.
                CurrentTrackIndex = availableIndices[_random.Next(availableIndices.Count)];
                CurrentTrack = Playlist[CurrentTrackIndex];
                await LoadCurrentTrackAsync();
                break;

            case LoopMode.List:
                // From the last index, 2 in a 3-track list, this wraps to 0.
                CurrentTrackIndex++;
                if (CurrentTrackIndex >= Playlist.Count)
                {
                    CurrentTrackIndex = 0;
                }
                CurrentTrack = Playlist[CurrentTrackIndex];
                await LoadCurrentTrackAsync();
                break;

            case LoopMode.None:
                // Past the end the index is left at Playlist.Count and nothing loads;
                // PlayPreviousAsync from there steps back to the last track.
                CurrentTrackIndex++;
                if (CurrentTrackIndex < Playlist.Count)
                {
                    CurrentTrack = Playlist[CurrentTrackIndex];
                    await LoadCurrentTrackAsync();
                }
                else
                {
                    IsPlaying = false;
                }
                break;
        }
    }

    /// <summary>
    /// Advances without the completion report that OnPlaybackEnded sends first.
    /// </summary>
    public async Task OnTrackEndedAsync()
    {
        await PlayNextTrackAsync();
    }

    [RelayCommand]
    private void ToggleLoopMode()
    {
        // Cycles None, List, Single, Shuffle, then back to None; the new mode is persisted only
        // when SaveSettingsAsync runs.
        LoopMode = LoopMode switch
        {
            LoopMode.None => LoopMode.List,
            LoopMode.List => LoopMode.Single,
            LoopMode.Single => LoopMode.Shuffle,
            LoopMode.Shuffle => LoopMode.None,
            _ => LoopMode.List
        };
    }

    [RelayCommand]
    private void TogglePlaylist()
    {
        IsPlaylistVisible = !IsPlaylistVisible;
    }

    /// <summary>
    /// Removing an earlier item shifts the index down so it still points at the same track.
    /// Removing the current track loads whichever item took its place, or the new last item: with 3
    /// items and index 2 removed, the index becomes min(2, 1) = 1. That load is not awaited.
    /// Removing the only remaining track clears the selection and stops.
    /// </summary>
    [RelayCommand]
    private void RemoveFromPlaylist(AudioPlaylistItem? track)
    {
        if (track == null)
            return;

        var index = Playlist.IndexOf(track);
        if (index >= 0)
        {
            Playlist.RemoveAt(index);

            if (CurrentTrackIndex > index)
            {
                CurrentTrackIndex--;
            }
            else if (CurrentTrackIndex == index)
            {
                if (Playlist.Any())
                {
                    CurrentTrackIndex = Math.Min(CurrentTrackIndex, Playlist.Count - 1);
                    CurrentTrack = Playlist[CurrentTrackIndex];
                    _ = LoadCurrentTrackAsync();
                }
                else
                {
                    CurrentTrackIndex = -1;
                    CurrentTrack = null;
                    Stop();
                }
            }
        }
    }

    [RelayCommand]
    private void ClearPlaylist()
    {
        Playlist.Clear();
        CurrentTrackIndex = -1;
        CurrentTrack = null;
        // Stop also resets Position and CurrentTime and stops the report timer.
        Stop();
    }

    public void UpdateDuration(TimeSpan duration)
    {
        Duration = duration;
        OnPropertyChanged(nameof(DurationText));
        OnPropertyChanged(nameof(PositionText));
    }

    public void UpdateCurrentTime(TimeSpan currentTime)
    {
        CurrentTime = currentTime;
        OnPropertyChanged(nameof(CurrentTimeText));
        OnPropertyChanged(nameof(PositionText));
    }

    /// <summary>
    /// The value goes through OnPositionChanged, so outside a drag it also seeks the engine.
    /// </summary>
    public void UpdatePosition(double position)
    {
        Position = position;
    }

    /// <summary>
    /// Decides from the IsPlaying flag rather than querying the engine; the report timer restarts
    /// on resume, so the first report comes 30 s after resuming.
    /// </summary>
    [RelayCommand]
    private void PlayPause()
    {
        if (IsPlaying)
        {
            _audioPlaybackService.Pause();
            IsPlaying = false;
            StopReportTimer();
            StopPositionTimer();
        }
        else
        {
            _audioPlaybackService.Play();
            IsPlaying = true;
            StartReportTimer();
            StartPositionTimer();
        }
    }

    [RelayCommand]
    private void Stop()
    {
        _audioPlaybackService.Stop();
        IsPlaying = false;
        // Through OnPositionChanged this also sends SetPosition(0) to the engine after it has
        // stopped.
        Position = 0;
        CurrentTime = TimeSpan.Zero;
        StopReportTimer();
        StopPositionTimer();
    }

    private void StartPositionTimer()
    {
    }

    private void StopPositionTimer()
    {
        if (_positionTimer != null)
        {
            _positionTimer.Stop();
            _positionTimer = null;
        }
    }

    [RelayCommand]
    private void VolumeUp()
    {
        // Steps of 0.1 from 0.5 reach 1 after five presses; the clamp keeps further presses at 1.
        Volume = Math.Min(1, Volume + 0.1);
    }

    [RelayCommand]
    private void VolumeDown()
    {
        Volume = Math.Max(0, Volume - 0.1);
    }

    [RelayCommand]
    private void ToggleMute()
    {
        // Volume keeps its value while muted, so unmuting in OnIsMutedChanged restores it.
        IsMuted = !IsMuted;
    }

    [RelayCommand]
    private void SeekForward()
    {
        // Ten seconds expressed as a fraction: on a 200 s track 10 / 200 = 0.05 is added, capped
        // at 1, and the Position setter performs the seek. Nothing happens while the duration is
        // unknown.
        if (Duration.TotalSeconds > 0)
        {
            var newPosition = Math.Min(1, Position + (10.0 / Duration.TotalSeconds));
            Position = newPosition;
        }
    }

    [RelayCommand]
    private void SeekBackward()
    {
        if (Duration.TotalSeconds > 0)
        {
            var newPosition = Math.Max(0, Position - (10.0 / Duration.TotalSeconds));
            Position = newPosition;
        }
    }

    /// <summary>
    /// Substring matching against fixed keywords and error-code markers; the "[errno:990" marker
    /// has no closing bracket, so it matches any code that begins with those digits.
    /// </summary>
    private static bool IsVipRelatedError(string errorMessage)
    {
        if (string.IsNullOrEmpty(errorMessage))
            return false;

        return errorMessage.Contains("VIP", StringComparison.OrdinalIgnoreCase) ||
               errorMessage.Contains("会员") ||
               errorMessage.Contains("升级") ||
               errorMessage.Contains("权限不足") ||
               errorMessage.Contains("开通") ||
               errorMessage.Contains("原石") ||
               errorMessage.Contains("vip", StringComparison.OrdinalIgnoreCase) ||
               errorMessage.Contains("[errno:990") ||
               errorMessage.Contains("[errno:911]") ||
               errorMessage.Contains("非VIP") ||
               errorMessage.Contains("50M");
    }

    /// <summary>
    /// Clears IsLoading as well, so a failed load does not leave the loading state showing.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorMessage = message;
        IsLoading = false;
    }

    [RelayCommand]
    private void BeginSeek()
    {
        // While this is set, OnTimeChanged drops engine updates and OnPositionChanged only
        // previews the time instead of seeking.
        _isSeeking = true;
        System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] BeginSeek: _isSeeking = {_isSeeking}");
    }

    [RelayCommand]
    private void EndSeek()
    {
        // The flag is cleared before the final seek, and CurrentTime is recomputed at once so the
        // text is right before the next engine update: 0.5 of 240 s gives 2:00.
        _isSeeking = false;
        System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] EndSeek: _isSeeking = {_isSeeking}, Position = {Position}");
        _audioPlaybackService?.SetPosition(Position);
        
        if (Duration.TotalSeconds > 0)
        {
            CurrentTime = TimeSpan.FromSeconds(Position * Duration.TotalSeconds);
            System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] EndSeek: 更新CurrentTime = {CurrentTime}");
        }
    }
    
    partial void OnIsMutedChanged(bool value)
    {
        // Muting sends 0 and unmuting sends the stored Volume.
        _audioPlaybackService?.SetVolume(value ? 0 : Volume);
    }

    partial void OnVolumeChanged(double value)
    {
        _audioPlaybackService?.SetVolume(value);
        System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] OnVolumeChanged: {value}");
    }
    
    partial void OnPositionChanged(double value)
    {
        // Three cases: during a drag only CurrentTime is previewed; an update coming from
        // OnTimeChanged is ignored; any other change, from commands, settings or UpdatePosition,
        // seeks the engine.
        if (_isSeeking)
        {
            if (Duration.TotalSeconds > 0)
            {
                var timeValue = TimeSpan.FromSeconds(value * Duration.TotalSeconds);
                System.Diagnostics.Debug.WriteLine($"[AudioPlayerViewModel] OnPositionChanged (seeking): {value:P} -> {timeValue}");
                CurrentTime = timeValue;
            }
        }
        else if (!_isUpdatingPositionFromTimer)
        {
            _audioPlaybackService?.SetPosition(value);
        }
    }
}
