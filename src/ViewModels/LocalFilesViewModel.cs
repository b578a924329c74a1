/*
 * Shows completed downloads as a sortable list with a total count and size, and offers commands to
 * open a file, show it in the system file manager, copy its path, or drop records. LoadFilesAsync
 * reads the transfer history on a worker thread and keeps only completed file and folder
 * downloads. It then hands them to the UI thread to wrap, sort by SortBy and IsDescending, refill
 * DownloadedFiles and refresh the totals. The three sort commands change those two fields and
 * reload, while the remove commands only change the in-memory collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class LocalFilesViewModel : ObservableObject
{
    /// <summary>
    /// Source of the history list; the view model never writes back to it.
    /// </summary>
    private readonly ITransferService _transferService;
    
    [ObservableProperty]
    private ObservableCollection<DownloadedFileViewModel> _downloadedFiles = new();
    
    [ObservableProperty]
    private DownloadedFileViewModel? _selectedFile;
    
    [ObservableProperty]
    private bool _isLoading;
    
    [ObservableProperty]
    private int _totalCount;
    
    [ObservableProperty]
    private long _totalSize;
    
    // 排序相关
    [ObservableProperty]
    private string _sortBy = "Time"; // Time, Size, Name
    
    /// <summary>
    /// Pairs with SortBy; ApplySort reads both on every reload, so changing either one has no
    /// visible effect until LoadFilesAsync runs again.
    /// </summary>
    [ObservableProperty]
    private bool _isDescending = true;

    public LocalFilesViewModel(ITransferService transferService)
    {
        _transferService = transferService;
    }

    public async Task InitializeAsync()
    {
        await LoadFilesAsync();
    }

    /// <summary>
    /// The collection is rebuilt from the service's history each time, so records removed by
    /// DeleteRecordAsync or ClearCompletedAsync are taken again from whatever GetHistory returns.
    /// </summary>
    [RelayCommand]
    private async Task LoadFilesAsync()
    {
        IsLoading = true;
        try
        {
            // The history query and filter run off the UI thread, but ObservableCollection changes
            // must be made on the UI thread, hence the dispatcher hop below.
            await Task.Run(() =>
            {
                // 从传输服务获取已完成的下载任务
                var history = _transferService.GetHistory();
                // Both single-file and folder downloads count, and only those with Completed
                // status, so failed or running transfers never appear.
                var completedDownloads = history
                    .Where(t => (t.Type == TransferType.Download || t.Type == TransferType.FolderDownload) 
                                && t.Status == TransferStatus.Completed)
                    .ToList();

                // All collection edits, sorting and statistics updates are done inside this
                // callback on the UI thread.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    DownloadedFiles.Clear();
                    var files = completedDownloads.Select(t => new DownloadedFileViewModel(t)).ToList();
                    
                    // 排序
                    files = ApplySort(files);
                    
                    foreach (var file in files)
                    {
                        DownloadedFiles.Add(file);
                    }
                    
                    UpdateStatistics();
                });
            });
        }
        catch (Exception)
        {
            // 静默处理错误
        }
        finally
        {
            IsLoading = false;
        }
    }

    private System.Collections.Generic.List<DownloadedFileViewModel> ApplySort(System.Collections.Generic.List<DownloadedFileViewModel> files)
    {
        // Any SortBy value other than Time, Size or Name falls back to newest-first by completion
        // time, ignoring IsDescending.
        return SortBy switch
        {
            "Time" => IsDescending 
                ? files.OrderByDescending(f => f.CompleteTime).ToList()
                : files.OrderBy(f => f.CompleteTime).ToList(),
            "Size" => IsDescending 
                ? files.OrderByDescending(f => f.FileSize).ToList()
                : files.OrderBy(f => f.FileSize).ToList(),
            "Name" => IsDescending 
                ? files.OrderByDescending(f => f.FileName).ToList()
                : files.OrderBy(f => f.FileName).ToList(),
            _ => files.OrderByDescending(f => f.CompleteTime).ToList()
        };
    }

    /// <summary>
    /// Count and size are taken from the collection currently shown, so they also reflect manual
    /// removals.
    /// </summary>
    private void UpdateStatistics()
    {
        TotalCount = DownloadedFiles.Count;
        TotalSize = DownloadedFiles.Sum(f => f.FileSize);
        OnPropertyChanged(nameof(FormattedTotalSize));
    }

    /// <summary>
    /// A missing file is ignored, and a shell-executed start hands the path to the operating
    /// system's default handler for that file type.
    /// </summary>
    [RelayCommand]
    private void OpenFile(DownloadedFileViewModel? file)
    {
        if (file == null) return;
        
        try
        {
            if (File.Exists(file.LocalPath))
            {
                // 使用系统默认应用程序打开文件
                Process.Start(new ProcessStartInfo
                {
                    FileName = file.LocalPath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    [RelayCommand]
    private void OpenFolder(DownloadedFileViewModel? file)
    {
        if (file == null) return;
        
        try
        {
            // The file must still exist; otherwise no file manager is launched on any platform.
            if (File.Exists(file.LocalPath))
            {
                // Windows: 使用 explorer /select
                if (OperatingSystem.IsWindows())
                {
                    // Explorer takes the whole switch as one string, so the path is quoted to
                    // survive spaces.
                    Process.Start("explorer.exe", $"/select,\"{file.LocalPath}\"");
                }
                // macOS: 使用 open -R
                else if (OperatingSystem.IsMacOS())
                {
                    Process.Start(new ProcessStartInfo("open") { ArgumentList = { "-R", file.LocalPath } });
                }
                // Linux: 使用文件管理器打开所在目录
                else if (OperatingSystem.IsLinux())
                {
                    // xdg-open cannot highlight a file, so the parent directory is opened instead;
                    // a path without a directory part is skipped.
                    var directory = Path.GetDirectoryName(file.LocalPath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { directory } });
                    }
                }
            }
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    [RelayCommand]
    private async Task CopyPathAsync(DownloadedFileViewModel? file)
    {
        if (file == null) return;
        
        try
        {
            // The clipboard is reached through the desktop main window; without a classic desktop
            // lifetime or a window, nothing is copied.
            var window = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (window?.Clipboard != null)
            {
                await window.Clipboard.SetTextAsync(file.LocalPath);
            }
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    /// <summary>
    /// Removes the entry only from the displayed list; the file on disk is left untouched.
    /// </summary>
    [RelayCommand]
    private async Task DeleteRecordAsync(DownloadedFileViewModel? file)
    {
        if (file == null) return;
        
        try
        {
            // 这里只能从列表中移除记录，不删除实际文件
            // 实际删除需要用户手动操作
            DownloadedFiles.Remove(file);
            UpdateStatistics();
            
            await Task.CompletedTask;
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    [RelayCommand]
    private async Task ClearCompletedAsync()
    {
        try
        {
            DownloadedFiles.Clear();
            UpdateStatistics();
            
            await Task.CompletedTask;
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    /// <summary>
    /// Clicking the active key flips direction, while switching keys resets to descending. For
    /// example, Size descending then Time gives Time descending, and a second Time click gives Time
    /// ascending.
    /// </summary>
    [RelayCommand]
    private async Task SortByTimeAsync()
    {
        if (SortBy == "Time")
        {
            IsDescending = !IsDescending;
        }
        else
        {
            SortBy = "Time";
            IsDescending = true;
        }
        await LoadFilesAsync();
    }

    [RelayCommand]
    private async Task SortBySizeAsync()
    {
        if (SortBy == "Size")
        {
            IsDescending = !IsDescending;
        }
        else
        {
            SortBy = "Size";
            IsDescending = true;
        }
        await LoadFilesAsync();
    }

    [RelayCommand]
    private async Task SortByNameAsync()
    {
        if (SortBy == "Name")
        {
            IsDescending = !IsDescending;
        }
        else
        {
            SortBy = "Name";
            IsDescending = true;
        }
        await LoadFilesAsync();
    }

    public string FormattedTotalSize
    {
        get
        {
            // Zero is handled first so it prints as "0 B" without going through the loop.
            if (TotalSize == 0) return "0 B";
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double d = TotalSize;
            // Divides by 1024 until below 1024 or at TB, so 1536 bytes becomes 1.5 and prints "1.5
            // KB", and anything of 1024 TB or more stays in TB.
            while (d >= 1024 && i < suffix.Length - 1)
            {
                d /= 1024;
                i++;
            }
            return $"{d:0.##} {suffix[i]}";
        }
    }

    /// <summary>
    /// FormattedTotalSize has no backing field, so change notification is raised whenever TotalSize
    /// is set.
    /// </summary>
    partial void OnTotalSizeChanged(long value)
    {
        OnPropertyChanged(nameof(FormattedTotalSize));
    }
}
