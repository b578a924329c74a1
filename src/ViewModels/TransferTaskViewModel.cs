/*
 * Presents one transfer task as bindable state for a transfer list and sends row actions to
 * ITransferService by TaskId. Each snapshot passed to Update copies the task fields, smooths the
 * reported speed over recent samples, recomputes the remaining time and raises change
 * notifications for the derived text and Can* flags. While a single-file upload is running and has
 * less than 10% of its bytes done, it counts as a preparation phase: speed is hidden and the
 * status shows a rescaled preparation percentage. When an upload newly fails and has logs, the log
 * dialog opens on the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Talrovik.ViewModels;

public partial class TransferTaskViewModel : ObservableObject
{
    /// <summary>
    /// Commands only pass TaskId to this service; Status in this view model changes only through
    /// the constructor and Update.
    /// </summary>
    private readonly ITransferService _transferService;
    
    /// <summary>
    /// Fixed at construction; Update ignores snapshots whose TaskId differs, so each instance
    /// tracks one task.
    /// </summary>
    public string TaskId { get; }
    
    [ObservableProperty]
    private string _fileName = string.Empty;
    
    [ObservableProperty]
    private string _localPath = string.Empty;
    
    [ObservableProperty]
    private string _remotePath = string.Empty;
    
    [ObservableProperty]
    private TransferType _type;
    
    /// <summary>
    /// Status drives the Can* flags and the status and speed text, so those are raised again
    /// whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPause), nameof(CanResume), nameof(CanRetry), nameof(CanCancel), nameof(CanDelete), nameof(StatusText), nameof(SpeedText))]
    private TransferStatus _status;
    
    /// <summary>
    /// TransferredSize also feeds the preparation-phase check, which is why StatusText and
    /// SpeedText are raised again with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressPercentage), nameof(TransferredText), nameof(StatusText), nameof(SpeedText))]
    private long _transferredSize;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressPercentage), nameof(TransferredText))]
    private long _totalSize;
    
    /// <summary>
    /// Holds the smoothed bytes per second while a running task makes progress, and otherwise the
    /// raw speed from the latest snapshot.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpeedText))]
    private double _speed;
    
    [ObservableProperty]
    private string? _errorMessage;
    
    /// <summary>
    /// Null when no estimate applies (not running, zero speed, or nothing left), and
    /// RemainingTimeText is then empty.
    /// </summary>
    [ObservableProperty]
    private TimeSpan? _remainingTime;
    
    [ObservableProperty]
    private string? _uploadLogs;

    [ObservableProperty]
    private bool _isQuickUpload;
    
    // 速度计算相关
    private long _lastTransferredSize;
    private DateTime _lastUpdateTime = DateTime.Now;
    /// <summary>
    /// Keeps at most five recent speeds from the service; the 5 here is only the initial capacity,
    /// and Update enforces the limit by dequeuing.
    /// </summary>
    private readonly Queue<double> _speedSamples = new(5); // 保留最近5个速度样本
    
    /// <summary>
    /// Integer percent, capped at 100 and 0 when the total is unknown; e.g. 512 of 2048 bytes gives
    /// 25.
    /// </summary>
    public int ProgressPercentage => TotalSize > 0 ? Math.Min(100, (int)((double)TransferredSize / TotalSize * 100)) : 0;
    
    /// <summary>
    /// Maps the first tenth of the bytes onto 0–99.9, so a ratio of 0.05 shows 50.00; StatusText
    /// uses it only during preparation, where the ratio stays under 0.1.
    /// </summary>
    private double PreparationProgress => TotalSize > 0 ? Math.Min(99.9, ((double)TransferredSize / TotalSize) * 1000) : 0;
    /// <summary>
    /// True only for Upload (not FolderUpload) while under 10% is done and the total is not yet
    /// reached.
    /// </summary>
    private bool IsUploadPreparationPhase => Type == TransferType.Upload && ProgressPercentage < 10 && TransferredSize < TotalSize;
    
    public string SpeedText
    {
        get
        {
            // Shows a rate only for a running task that is past preparation and has a positive
            // speed; e.g. 1536.7 is truncated to 1536 and shown as 1.50 KB/s.
            if (Status != TransferStatus.Running) return "--";
            if (IsUploadPreparationPhase) return "--";
            if (Speed > 0) return $"{FormatSize((long)Speed)}/s";
            return "--";
        }
    }
    
    public string TransferredText
    {
        get
        {
            // During preparation the bytes already counted are shown as zero transferred.
            if (IsUploadPreparationPhase && Status == TransferStatus.Running)
                return $"0.00B/{FormatSize(TotalSize)}";
            return $"{FormatSize(TransferredSize)} / {FormatSize(TotalSize)}";
        }
    }

    public string RemainingTimeText
    {
        get
        {
            if (RemainingTime == null) return "";
            // The leading unit uses the whole total; e.g. 3725 s gives 剩余 1h 2m and 125 s gives 剩余
            // 2m 5s.
            if (RemainingTime.Value.TotalHours >= 1)
                return $"剩余 {(int)RemainingTime.Value.TotalHours}h {RemainingTime.Value.Minutes}m";
            if (RemainingTime.Value.TotalMinutes >= 1)
                return $"剩余 {(int)RemainingTime.Value.TotalMinutes}m {RemainingTime.Value.Seconds}s";
            return $"剩余 {RemainingTime.Value.Seconds}s";
        }
    }
    
    /// <summary>
    /// During preparation this shows e.g. 正在解析:50.00% instead of 传输中; enum values not listed fall
    /// back to 未知.
    /// </summary>
    public string StatusText => Status switch
    {
        TransferStatus.Pending => "等待中",
        TransferStatus.Running => IsUploadPreparationPhase ? $"正在解析:{PreparationProgress:F2}%" : "传输中",
        TransferStatus.Paused => "已暂停",
        TransferStatus.Completed => "已完成",
        TransferStatus.Failed => "失败",
        TransferStatus.Cancelled => "已取消",
        _ => "未知"
    };
    
    public bool CanPause => Status == TransferStatus.Running;
    public bool CanResume => Status == TransferStatus.Paused;
    public bool CanRetry => Status == TransferStatus.Failed;
    public bool CanCancel => Status is TransferStatus.Running or TransferStatus.Paused;
    public bool CanDelete => Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled;
    /// <summary>
    /// Requires stored logs, so a failed upload without logs offers no log button.
    /// </summary>
    public bool CanShowLogs => Status == TransferStatus.Failed && Type == TransferType.Upload && !string.IsNullOrEmpty(UploadLogs);
    
    public TransferTaskViewModel(TransferTask task, ITransferService transferService)
    {
        _transferService = transferService;
        TaskId = task.TaskId;
        // Setting Status before Update makes previousStatus equal the initial status, so the first
        // Update neither resets speed sampling nor auto-opens logs for a task that has already
        // failed.
        Status = task.Status;
        Update(task);
    }

    public void Update(TransferTask task)
    {
        // Snapshots for another task are ignored entirely.
        if (TaskId != task.TaskId) return;
        
        FileName = task.FileName;
        LocalPath = task.LocalPath;
        RemotePath = task.RemotePath;
        Type = task.Type;
        
        // 保存之前的状态以检测状态变化
        var previousStatus = Status;
        Status = task.Status;
        
        // 更新传输大小，但要确保不会出现大小不一致的问题
        var previousTransferred = TransferredSize;
        TransferredSize = task.TransferredSize;
        // If a running task reports more bytes than its total, the total is raised to match; e.g.
        // 1100 of 1000 becomes 1100 / 1100. Tasks that are not running keep the reported sizes.
        TotalSize = task.TotalSize;
        
        // 特殊情况：已传输大小超过总大小时，避免显示不一致
        if (TransferredSize > TotalSize && TotalSize > 0)
        {
            // 如果已传输大小超过总大小，但任务还在运行中（可能是预解析导致的临时状态）
            if (Status == TransferStatus.Running)
            {
                // 使用已传输大小作为临时的总大小
                TotalSize = TransferredSize;
            }
        }
        
        // 处理状态变化
        if (previousStatus != TransferStatus.Running && Status == TransferStatus.Running)
        {
            // 任务刚刚开始运行，初始化速度计算
            _lastUpdateTime = DateTime.Now;
            _lastTransferredSize = TransferredSize;
            // Entering Running from any other status drops samples from an earlier run, so old
            // speeds do not bias the average.
            _speedSamples.Clear();
        }
        
        // 处理传输进度更新
        if (previousTransferred != TransferredSize && Status == TransferStatus.Running)
        {
            // Samples are taken only when the transferred count actually moved; a zero reported
            // speed clears the history instead of averaging in zeros.
            if (task.Speed > 0)
            {
                _speedSamples.Enqueue(task.Speed);
                if (_speedSamples.Count > 5)
                    _speedSamples.Dequeue();

                // Moving average of up to five samples; e.g. 100, 200 and 300 give 200.
                Speed = _speedSamples.Average();
            }
            else
            {
                // 避免旧速度值残留，解析阶段不应显示速度
                _speedSamples.Clear();
                Speed = 0;
            }
            
            _lastUpdateTime = DateTime.Now;
            _lastTransferredSize = TransferredSize;
            UpdateRemainingTime();
        }
        else
        {
            // Without progress the raw reported speed is used, and the estimate is refreshed only
            // when the task is not running or its status just changed, so a stalled running task
            // keeps its last estimate.
            Speed = task.Speed;
            if (Status != TransferStatus.Running || previousStatus != Status)
            {
                UpdateRemainingTime();
            }
        }
        
        ErrorMessage = task.ErrorMessage;
        IsQuickUpload = task.IsQuickUpload;
        UploadLogs = task.UploadLogs;
        
        // 当上传失败且有日志时自动弹出
        if (previousStatus != TransferStatus.Failed && Status == TransferStatus.Failed && Type == TransferType.Upload && !string.IsNullOrEmpty(UploadLogs))
        {
            // Runs only on the change into Failed, so later snapshots of the same failure do not
            // reopen the dialog; the call is not awaited.
            Dispatcher.UIThread.InvokeAsync(async () => await ShowLogsAsync());
        }
        
        // Raised explicitly because these derived values also depend on Type, UploadLogs and the
        // clamped sizes, which have no NotifyPropertyChangedFor link to all of them.
        OnPropertyChanged(nameof(ProgressPercentage));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(TransferredText));
        OnPropertyChanged(nameof(RemainingTimeText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanShowLogs));
    }
    
    private void UpdateTransferSpeed()
    {
        var now = DateTime.Now;
        var elapsedSeconds = (now - _lastUpdateTime).TotalSeconds;
        
        // 间隔超过0.1秒才更新速度
        if (elapsedSeconds > 0.1)
        {
            var transferredBytes = TransferredSize - _lastTransferredSize;
            var currentSpeed = transferredBytes / elapsedSeconds; // 字节/秒
            
            // 将当前速度添加到样本队列
            _speedSamples.Enqueue(currentSpeed);
            
            // 如果样本超过5个，移除最旧的样本
            if (_speedSamples.Count > 5)
                _speedSamples.Dequeue();
            
            // 计算平均速度
            Speed = _speedSamples.Average();
            
            // 计算剩余时间
            UpdateRemainingTime();
            
            // 更新最后记录的值
            _lastUpdateTime = now;
            _lastTransferredSize = TransferredSize;
        }
    }
    
    private void UpdateRemainingTime()
    {
        // The estimate is remaining bytes divided by the current Speed; e.g. 10 MB left at 2 MB/s
        // gives 5 seconds.
        if (Speed > 0 && Status == TransferStatus.Running && TotalSize > TransferredSize)
        {
            var remainingBytes = TotalSize - TransferredSize;
            RemainingTime = TimeSpan.FromSeconds(remainingBytes / Speed);
        }
        else
        {
            RemainingTime = null;
        }
    }
    
    /// <summary>
    /// The toolkit generates PauseCommand and the other commands from these methods; none of them
    /// sets Status here, so the list shows a new state only after the next Update.
    /// </summary>
    [RelayCommand]
    private async Task PauseAsync()
    {
        await _transferService.PauseTaskAsync(TaskId);
    }
    
    [RelayCommand]
    private async Task ResumeAsync()
    {
        try
        {
            // Accepts Pending as well as Paused, although CanResume reports only Paused; any other
            // status makes this a no-op.
            if (Status == TransferStatus.Paused || Status == TransferStatus.Pending)
            {
                // 使用 StartTaskAsync 来确保任务被加入处理队列
                await _transferService.StartTaskAsync(TaskId);
            }
        }
        catch (Exception ex)
        {
            // A failure shows up in ErrorMessage instead of propagating; the next Update replaces
            // it with the task's own message.
            ErrorMessage = $"继续任务失败: {ex.Message}";
            OnPropertyChanged(nameof(ErrorMessage));
        }
    }
    
    [RelayCommand]
    private async Task RetryAsync()
    {
        await _transferService.RetryTaskAsync(TaskId);
    }
    
    [RelayCommand]
    private async Task CancelAsync()
    {
        await _transferService.CancelTaskAsync(TaskId);
    }
    
    [RelayCommand]
    private void Delete()
    {
        _transferService.RemoveTask(TaskId);
    }
    
    [RelayCommand]
    private async Task ShowLogsAsync()
    {
        // Does nothing without logs; mainWindow below is null when the app does not use a classic
        // desktop lifetime.
        if (string.IsNullOrEmpty(UploadLogs)) return;
        
        // 获取主窗口
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        var mainWindow = lifetime?.MainWindow;
        
        // 显示日志窗口
        await UploadErrorLogDialog.ShowAsync(mainWindow, FileName, ErrorMessage ?? "上传失败", UploadLogs);
    }
    
    [RelayCommand]
    private void OpenFolder()
    {
        // Any exception from either branch is swallowed, so the command never fails visibly.
        try
        {
            // 如果是上传任务，尝试跳转到云端文件夹
            if ((Type == TransferType.Upload || Type == TransferType.FolderUpload) && 
                !string.IsNullOrEmpty(RemotePath))
            {
                // 在UI线程执行导航
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        // 获取主窗口的MainViewModel实例（注册为瞬态，另取一个不会显示）
                        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
                        // Navigation happens only when the main window's DataContext is already a
                        // MainViewModel; otherwise nothing happens.
                        if (lifetime?.MainWindow?.DataContext is MainViewModel mainViewModel)
                        {
                            lifetime.MainWindow.Activate();
                            
                            // 跳转到云端文件夹
                            await mainViewModel.NavigateToCloudFolderAsync(RemotePath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            else
            {
                // 打开本地文件夹
                var folder = System.IO.Path.GetDirectoryName(LocalPath);
                // Download tasks, and uploads without a remote path, open the folder that contains
                // LocalPath through the shell; a folder that does not exist is skipped.
                if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = folder,
                        UseShellExecute = true
                    });
                }
            }
        }
        catch (Exception)
        {
            // 忽略打开文件夹失败
        }
    }
    
    /// <summary>
    /// Binary units with two decimals; e.g. 1536 gives 1.50 KB and 3221225472 gives 3.00 GB.
    /// </summary>
    private string FormatSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:F2} KB";
        if (bytes < 1024 * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):F2} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}
