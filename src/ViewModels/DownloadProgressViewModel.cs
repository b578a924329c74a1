/*
 * Holds the observable state of one download for a progress display. Callers feed byte counts and
 * speed through UpdateProgress, then finish with SetCompleted or SetError. The Cancel command only
 * changes flags and raises CancelRequested, leaving the owner to stop the transfer.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.ViewModels;

/// <summary>
/// 下载进度视图模型
/// </summary>
public partial class DownloadProgressViewModel : ObservableObject
{
    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private long _totalBytes;

    [ObservableProperty]
    private long _downloadedBytes;

    [ObservableProperty]
    private double _progressPercentage;

    [ObservableProperty]
    private string _statusText = "准备下载...";

    [ObservableProperty]
    private string _downloadSpeed = "0 KB/s";

    [ObservableProperty]
    private bool _isDownloading = true;

    [ObservableProperty]
    private bool _isCancelled;

    [ObservableProperty]
    private bool _isCompleted;

    /// <summary>
    /// 取消事件
    /// </summary>
    public event EventHandler? CancelRequested;

    /// <summary>
    /// 取消下载命令
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Skips when already completed or cancelled, so a repeated click does not raise
        // CancelRequested again.
        if (!IsCompleted && !IsCancelled)
        {
            IsCancelled = true;
            IsDownloading = false;
            StatusText = "正在取消...";
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// 更新下载进度
    /// </summary>
    public void UpdateProgress(long downloadedBytes, long totalBytes, double speedBytesPerSecond)
    {
        DownloadedBytes = downloadedBytes;
        TotalBytes = totalBytes;

        // A total of zero or less leaves the percentage at its previous value. For example, 512 of
        // 2048 bytes gives 25.
        if (totalBytes > 0)
        {
            ProgressPercentage = (double)downloadedBytes / totalBytes * 100;
        }

        // 更新速度显示
        if (speedBytesPerSecond < 1024)
        {
            DownloadSpeed = $"{speedBytesPerSecond:F2} B/s";
        }
        else if (speedBytesPerSecond < 1024 * 1024)
        {
            DownloadSpeed = $"{speedBytesPerSecond / 1024:F2} KB/s";
        }
        else
        {
            DownloadSpeed = $"{speedBytesPerSecond / 1024 / 1024:F2} MB/s";
        }

        // Reads ProgressPercentage after the update, so an unknown total shows the stale
        // percentage.
        StatusText = $"已下载 {FormatFileSize(downloadedBytes)} / {FormatFileSize(totalBytes)} ({ProgressPercentage:F1}%)";
    }

    /// <summary>
    /// 设置完成状态
    /// </summary>
    public void SetCompleted()
    {
        IsCompleted = true;
        IsDownloading = false;
        ProgressPercentage = 100;
        StatusText = "下载完成";
    }

    /// <summary>
    /// 设置错误状态
    /// </summary>
    public void SetError(string errorMessage)
    {
        // Byte counts and percentage keep their last values; only the flag and the text change.
        IsDownloading = false;
        StatusText = $"下载失败: {errorMessage}";
    }

    /// <summary>
    /// 格式化文件大小
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        // Divides by 1024 until below 1024 or at TB, so 1572864 becomes "1.5 MB". Negative values
        // stay in B.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
