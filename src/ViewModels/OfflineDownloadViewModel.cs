/*
 * Manages a paged list of offline download tasks and a quota summary, fetched through an offline
 * service, plus commands to add, open, copy, delete and clear tasks. LoadTasksAsync is the central
 * path: it fetches one server page, filters it by the selected tab, refills Tasks in place, and
 * raises the derived properties and command states. InitializeAsync loads tasks, then quota, then
 * starts a background loop that reloads every five seconds while the in-progress tab is selected.
 * That loop runs under a cancellation token source that StartAutoRefresh replaces and Dispose
 * cancels.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class OfflineDownloadViewModel : ObservableObject
{
    private readonly IOfflineService _offlineService;
    /// <summary>
    /// Owns the auto-refresh loop; StartAutoRefresh replaces it and Dispose cancels and disposes
    /// it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _refreshCancellationTokenSource;

    /// <summary>
    /// Tab mapping used by FilterTasksByTab: 1 is in progress (Downloading or Pending), 2 is
    /// completed, 3 is failed, and any other value shows all tasks. Changing it reloads the list.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex = 0;

    /// <summary>
    /// Holds only the current server page after tab filtering, so a page of 40 may show fewer rows.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<OfflineTask> _tasks = new();

    /// <summary>
    /// While true, both paging commands are disabled and the auto-refresh loop skips its reload.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private bool _isLoading;

    /// <summary>
    /// One-based page number sent to GetTaskListAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _currentPage = 1;

    /// <summary>
    /// Unfiltered server total that drives TotalPages at 40 per page: 81 gives ceil(2.025) = 3
    /// pages, and 0 gives 1 page.
    /// </summary>
    [ObservableProperty]
    private int _totalCount = 0;

    /// <summary>
    /// 根据 TotalCount 计算总页数，供 XAML 绑定
    /// </summary>
    public int TotalPages => TotalCount <= 0 ? 1 : (int)Math.Ceiling(TotalCount / 40.0);

    /// <summary>
    /// Replaced only when a quota request succeeds with data, so a failed request keeps the
    /// previous value.
    /// </summary>
    [ObservableProperty]
    private QuotaInfo? _quotaInfo;

    /// <summary>页头的失败数与完成数，取自已加载的任务</summary>
    public int FailedCount => Tasks.Count(t => t.Status == OfflineTaskStatus.Failed);
    /// <summary>
    /// Both counts cover only the loaded, tab-filtered tasks; on the failed tab, for example,
    /// CompletedCount is 0. As computed properties they are announced only by the explicit
    /// OnPropertyChanged calls in LoadTasksAsync.
    /// </summary>
    public int CompletedCount => Tasks.Count(t => t.Status == OfflineTaskStatus.Completed);

    /// <summary>
    /// Pre-fills the add dialog and is cleared after a task is added.
    /// </summary>
    [ObservableProperty]
    private string _newTaskUrl = string.Empty;

    public OfflineDownloadViewModel(IOfflineService offlineService)
    {
        _offlineService = offlineService;
    }

    /// <summary>
    /// 初始化页面
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadTasksAsync();
        await LoadQuotaInfoAsync();
        // Runs last, so the first timed reload happens five seconds after the initial data has
        // loaded.
        StartAutoRefresh();
    }

    /// <summary>
    /// 加载任务列表
    /// </summary>
    [RelayCommand]
    private async Task LoadTasksAsync()
    {
        IsLoading = true;

        try
        {
            // On an unsuccessful response or null data, the displayed list is left as it was.
            var response = await _offlineService.GetTaskListAsync(CurrentPage);

            if (response.Success && response.Data != null)
            {
                // Clearing and refilling the same collection keeps the bound instance, so the view
                // updates without a new Tasks assignment.
                Tasks.Clear();
                var filteredTasks = FilterTasksByTab(response.Data.Tasks);
                foreach (var task in filteredTasks)
                {
                    Tasks.Add(task);
                }

                TotalCount = response.Data.TotalCount;
                // These are computed from TotalCount and Tasks, so they need manual change
                // notifications.
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(FailedCount));
                OnPropertyChanged(nameof(CompletedCount));
                
                // 通知命令状态更新
                PreviousPageCommand.NotifyCanExecuteChanged();
                // Needed because a new TotalCount changes CanGoNext without touching IsLoading or
                // CurrentPage, which are the only triggers wired by the attributes.
                NextPageCommand.NotifyCanExecuteChanged();
            }
        }
        catch (Exception)
        {

        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 上一页
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            // Changing CurrentPage re-evaluates both commands before the reload begins.
            CurrentPage--;
            await LoadTasksAsync();
        }
    }

    /// <summary>
    /// On page 1, or during a load, the Previous command is disabled.
    /// </summary>
    private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;

    /// <summary>
    /// 下一页
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextPageAsync()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadTasksAsync();
        }
    }

    /// <summary>
    /// With TotalCount 81 there are 3 pages, so page 3 disables Next while pages 1 and 2 allow it.
    /// </summary>
    private bool CanGoNext() => CurrentPage < TotalPages && !IsLoading;

    /// <summary>
    /// 显示添加任务对话框
    /// </summary>
    [RelayCommand]
    private async Task ShowAddTaskDialogAsync()
    {
        var dialogService = App.GetService<IDialogService>();
        // Without a registered dialog service the command does nothing.
        if (dialogService == null) return;

        var url = await dialogService.ShowInputAsync(
            "添加云下载任务",
            "请输入下载链接（支持HTTP/HTTPS、磁力链接、BT种子等）",
            NewTaskUrl);

        // A cancelled dialog or blank input adds nothing.
        if (!string.IsNullOrWhiteSpace(url))
        {
            await AddTaskAsync(url);
        }
    }

    /// <summary>
    /// 添加下载任务
    /// </summary>
    [RelayCommand]
    private async Task AddTaskAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        try
        {
            // The endpoint is chosen by prefix, case-insensitively; a magnet link goes to the
            // magnet API, and every other input, including torrent links, goes to the URL API.
            ApiResponse<OfflineTask> response;

            // 判断是磁力链接还是普通URL
            if (url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
            {
                response = await _offlineService.AddMagnetTaskAsync(url);
            }
            else
            {
                response = await _offlineService.AddUrlTaskAsync(url);
            }

            if (response.Success)
            {
                NewTaskUrl = string.Empty;
                // Reloads the current page so the new task appears with its server-assigned
                // status.
                await LoadTasksAsync();
            }
            else
            {
                App.GetService<INotificationService>()?.ShowError($"添加任务失败: {response.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            var notificationService = App.GetService<INotificationService>();
            notificationService?.ShowError($"添加任务失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 查看任务详情
    /// </summary>
    [RelayCommand]
    private async Task ViewTaskAsync(OfflineTask task)
    {
        // Only completed tasks have a result file to open; other tasks are ignored.
        if (task == null || !task.IsCompleted)
            return;

        try
        {
            var notificationService = App.GetService<INotificationService>();
            var fileService = App.GetService<IFileService>();
            var fileOpenService = App.GetService<IFileOpenService>();

            // Locating the file needs both a FileId and a file service; otherwise control falls
            // through to the warning below.
            if (!string.IsNullOrEmpty(task.FileId) && fileService != null)
            {
                var fileResponse = await fileService.GetFileInfoAsync(task.FileId);
                if (fileResponse.Success && fileResponse.Data != null)
                {
                    var file = fileResponse.Data;

                    // 使用统一的文件打开逻辑
                    if (fileOpenService != null)
                    {
                        // 不传导航模块
                        await fileOpenService.OpenFileAsync(file);
                        notificationService?.ShowSuccess($"正在打开: {file.FileName}");
                    }
                    else
                    {
                        notificationService?.ShowError("文件打开服务不可用");
                    }
                    // Returns so the incomplete-information warning is not also shown.
                    return;
                }
                else
                {
                    notificationService?.ShowError($"无法找到该文件");
                    return;
                }
            }

            // Reached when FileId is empty or no file service is registered.
            notificationService?.ShowWarning("任务信息不完整，无法定位文件");
        }
        catch (Exception ex)
        {
            var notificationService = App.GetService<INotificationService>();
            notificationService?.ShowError($"打开文件失败: {ex.Message}");
        }
    }


    /// <summary>
    /// 复制下载链接
    /// </summary>
    [RelayCommand]
    private async Task CopyUrlAsync(OfflineTask task)
    {
        if (task == null) return;

        try
        {
            // The clipboard comes from the desktop main window; without a classic desktop lifetime
            // it is null and nothing is copied.
            var clipboard = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
            if (clipboard != null)
            {
                // Falls back to the task name when the task has no URL.
                var url = !string.IsNullOrEmpty(task.Url) ? task.Url : task.Name;
                await clipboard.SetTextAsync(url);

                // 显示复制成功通知
                var notificationService = App.GetService<INotificationService>();
                notificationService?.ShowSuccess("已复制到剪贴板");
            }
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// 删除任务
    /// </summary>
    [RelayCommand]
    private async Task DeleteTaskAsync(OfflineTask task)
    {
        if (task == null) return;

        try
        {
            var response = await _offlineService.DeleteTaskAsync(task.TaskId);
            if (response.Success)
            {
                // Only the local row is removed and no reload follows, so TotalCount and the
                // paging state keep their earlier values.
                Tasks.Remove(task);
            }
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// 清空已完成的任务
    /// </summary>
    [RelayCommand]
    private async Task ClearCompletedAsync()
    {
        try
        {
            var response = await _offlineService.ClearCompletedTasksAsync();
            if (response.Success)
            {
                // A full reload from the first page follows, because the server decides which
                // tasks were cleared, and the page shown before may no longer exist.
                CurrentPage = 1;
                await LoadTasksAsync();
            }
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// 刷新任务列表
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadTasksAsync();
        // Same order as InitializeAsync, but it does not restart the auto-refresh loop.
        await LoadQuotaInfoAsync();
    }

    /// <summary>
    /// 加载配额信息
    /// </summary>
    private async Task LoadQuotaInfoAsync()
    {
        try
        {
            var response = await _offlineService.GetQuotaInfoAsync();
            if (response.Success && response.Data != null)
            {
                QuotaInfo = response.Data;
            }
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// 根据选项卡筛选任务
    /// </summary>
    private System.Collections.Generic.List<OfflineTask> FilterTasksByTab(System.Collections.Generic.List<OfflineTask> tasks)
    {
        // Filtering happens on the client, after paging, within the single page returned by the
        // server.
        return SelectedTabIndex switch
        {
            1 => tasks.Where(t => t.Status == OfflineTaskStatus.Downloading || t.Status == OfflineTaskStatus.Pending).ToList(), // 进行中
            2 => tasks.Where(t => t.Status == OfflineTaskStatus.Completed).ToList(), // 已完成
            3 => tasks.Where(t => t.Status == OfflineTaskStatus.Failed).ToList(), // 失败
            _ => tasks // 全部
        };
    }

    /// <summary>
    /// 当选项卡改变时重新加载任务
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        // 切换选项卡时重新加载任务
        LoadTasksAsync();
    }

    /// <summary>
    /// 开始自动刷新
    /// </summary>
    private void StartAutoRefresh()
    {
        // Cancels any running loop first, so repeated calls leave only one loop active.
        _refreshCancellationTokenSource?.Cancel();
        _refreshCancellationTokenSource = new System.Threading.CancellationTokenSource();

        // The loop's task is discarded; it stops only through its token.
        _ = AutoRefreshTasksAsync(_refreshCancellationTokenSource.Token);
    }

    /// <summary>
    /// 自动刷新任务列表
    /// </summary>
    private async Task AutoRefreshTasksAsync(System.Threading.CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancelling the token makes this delay throw TaskCanceledException, which ends
                // the loop.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

                // Only the in-progress tab changes over time; the load is skipped if one is
                // already running.
                if (SelectedTabIndex == 1 && !IsLoading)
                {
                    await LoadTasksAsync();
                }
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// 停止自动刷新
    /// </summary>
    public void Dispose()
    {
        // Cancelling before disposing lets the pending delay observe cancellation and the loop
        // exit.
        _refreshCancellationTokenSource?.Cancel();
        _refreshCancellationTokenSource?.Dispose();
    }
}
