/*
 * Serves a family-share screen: it fetches one page of shares at a time (40 per page) for the
 * selected tab from the share service and shows failures through the dialog service. Changing the
 * selected share starts a background load of that share's details and statistics, and a result is
 * dropped if the selection has moved on by the time it returns. Opening a share or its management
 * window is only requested through events, which the host window handles. IsLoading and
 * CurrentPage drive whether the paging commands can run, and every tab switch or refresh resets to
 * page 1 before reloading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class FamilyShareViewModel : ObservableObject
{
    /// <summary>
    /// Injected through the constructor: the share service lists, describes, copies and cancels
    /// shares, and the file service turns an own share's folder id into a FileNode.
    /// </summary>
    private readonly IFamilyShareService _familyShareService;
    /// <summary>
    /// Shows the error and info messages and the folder picker that the commands use.
    /// </summary>
    private readonly IDialogService _dialogService;
    private readonly IFileService _fileService;

    // ========== 可观察属性 ==========
    
    /// <summary>
    /// 共享列表集合
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FamilyShareItem> _shareItems = new();

    /// <summary>
    /// 选中的共享项
    /// </summary>
    [ObservableProperty]
    private FamilyShareItem? _selectedShareItem;

    /// <summary>
    /// 选中共享项的详情
    /// </summary>
    [ObservableProperty]
    private Models.FamilyShareDetail? _shareInfoDetail;

    /// <summary>
    /// 当前标签页类型
    /// </summary>
    [ObservableProperty]
    private FamilyShareTabType _selectedTabType = FamilyShareTabType.All;

    /// <summary>
    /// 是否正在加载
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private bool _isLoading;

    /// <summary>
    /// 当前页码
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _currentPage = 1;

    /// <summary>
    /// 总页数
    /// </summary>
    [ObservableProperty]
    private int _totalPages = 1;

    /// <summary>
    /// 每页数量
    /// </summary>
    private const int PageSize = 40;

    /// <summary>
    /// 总数量
    /// </summary>
    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// 是否有更多数据
    /// </summary>
    [ObservableProperty]
    private bool _hasMore;

    /// <summary>
    /// 共享成员集合
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FamilyShareMember> _members = new();

    /// <summary>
    /// 选中的成员
    /// </summary>
    [ObservableProperty]
    private FamilyShareMember? _selectedMember;

    /// <summary>
    /// 共享统计
    /// </summary>
    [ObservableProperty]
    private FamilyShareStatistics? _statistics;

    /// <summary>
    /// 活动集合
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FamilyShareActivity> _activities = new();

    /// <summary>
    /// 邀请集合
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FamilyShareInvite> _invites = new();

    /// <summary>
    /// 选中的邀请
    /// </summary>
    [ObservableProperty]
    private FamilyShareInvite? _selectedInvite;

    /// <summary>
    /// 是否正在加载成员
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingMembers;

    /// <summary>
    /// 是否正在加载活动
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingActivities;

    /// <summary>
    /// 当前共享ID
    /// </summary>
    [ObservableProperty]
    private string _currentShareId = string.Empty;

    /// <summary>
    /// 是否显示成员面板
    /// </summary>
    [ObservableProperty]
    private bool _showMemberPanel;

    /// <summary>
    /// 是否显示活动面板
    /// </summary>
    [ObservableProperty]
    private bool _showActivityPanel;

    /// <summary>
    /// 是否显示邀请面板
    /// </summary>
    [ObservableProperty]
    private bool _showInvitePanel;

    /// <summary>
    /// 进入共享文件夹浏览器事件（在当前窗口内）
    /// </summary>
    public event EventHandler<FileNode>? SharedFolderNavigationRequested;

    /// <summary>
    /// 通知 MainWindow 打开共享文件夹浏览器
    /// </summary>
    public event EventHandler<(string ShareId, string ShareFileName, string ShareFileId, FamilyShareType ShareType)>? SharedFolderBrowserRequested;

    /// <summary>
    /// 通知 MainWindow 打开共享管理窗口
    /// </summary>
    public event EventHandler<FamilyShareItem>? ManagementWindowRequested;

    // ========== 构造函数 ==========

    public FamilyShareViewModel(
        IFamilyShareService familyShareService,
        IDialogService dialogService,
        IFileService fileService)
    {
        _familyShareService = familyShareService;
        _dialogService = dialogService;
        _fileService = fileService;
    }

    // ========== 初始化 ==========

    public async Task InitializeAsync()
    {
        await LoadSharesAsync();
    }

    // ========== 命令方法 ==========

    /// <summary>
    /// 加载共享列表
    /// </summary>
    [RelayCommand]
    private async Task LoadSharesAsync()
    {
        // While IsLoading is true, both paging commands report that they cannot run, so the page
        // cannot change in the middle of a load; the finally block always clears the flag.
        IsLoading = true;
        try
        {
            // CurrentPage is 1-based, so page 3 starts at (3 - 1) * 40 = 80.
            var offset = (CurrentPage - 1) * PageSize;
            var result = await _familyShareService.GetShareListAsync(SelectedTabType, offset, PageSize);
            
            if (result.Success && result.Data != null)
            {
                // The list is replaced only on a successful result with data; on failure or an
                // exception the previous page's items stay on screen and the error is shown.
                ShareItems.Clear();
                foreach (var item in result.Data.Items)
                {
                    ShareItems.Add(item);
                }
                
                TotalCount = result.Data.TotalCount;
                // The double division keeps the remainder before rounding up: 81 items gives 81 /
                // 40.0 = 2.025, which becomes 3 pages. A count of 0 gives 0 pages, so CanGoNext
                // stays false.
                TotalPages = (int)Math.Ceiling(TotalCount / (double)PageSize);
                HasMore = result.Data.HasMore;
                // TotalPages has no NotifyCanExecuteChangedFor attribute, so the paging commands
                // are refreshed here by hand after the page count changes.
                PreviousPageCommand.NotifyCanExecuteChanged();
                NextPageCommand.NotifyCanExecuteChanged();
            }
            else
            {
                // A failed result with no message falls back to the unknown-error text.
                await _dialogService.ShowErrorAsync("加载失败", $"无法获取共享列表：{result.ErrorMessage ?? "未知错误"}");
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("加载失败", $"获取共享列表时发生错误：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 打开共享文件夹
    /// </summary>
    [RelayCommand]
    private async Task OpenShareFolderAsync(FamilyShareItem? shareItem)
    {
        // A command that runs with no parameter does nothing.
        if (shareItem == null) return;

        try
        {
            // Own shares are turned into a FileNode through the file service and raised for
            // navigation inside this window. Received shares go to the host window as a tuple of
            // share id, name, folder id and type.
            if (shareItem.ShareType == FamilyShareType.Mine)
            {
                // 我的共享：使用 ShareFID 获取文件夹信息
                var fileInfoResult = await _fileService.GetFileInfoAsync(shareItem.ShareFID);
                if (fileInfoResult.Success && fileInfoResult.Data != null)
                {
                    SharedFolderNavigationRequested?.Invoke(this, fileInfoResult.Data);
                }
                else
                {
                    // No navigation event is raised when the folder lookup fails.
                    await _dialogService.ShowErrorAsync("打开失败", $"无法获取文件夹信息：{fileInfoResult.ErrorMessage ?? "未知错误"}");
                }
            }
            else
            {
                // 我收到的共享：请求 MainWindow 在共享文件夹浏览器中打开
                SharedFolderBrowserRequested?.Invoke(
                    this,
                    (shareItem.ShareID, shareItem.FileName, shareItem.ShareFID, shareItem.ShareType));
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("打开失败", $"打开共享文件夹时发生错误：{ex.Message}");
        }
    }

    /// <summary>
    /// 复制到我的文件
    /// </summary>
    [RelayCommand]
    private async Task CopyToMyFilesAsync(FamilyShareItem? shareItem)
    {
        if (shareItem == null) return;

        try
        {
            // 获取共享文件夹中的文件（每页100个，直到取完）
            var fileIds = new List<string>();
            ApiResponse<FileListResponse> filesResult;
            // Fetches pages of 100, using the number of ids collected so far as the offset. The
            // loop stops when a call fails, a page comes back empty, or the collected count
            // reaches TotalCount. For example, TotalCount 250 means offsets 0, 100 and 200, then
            // it stops at 250.
            do
            {
                filesResult = await _familyShareService.GetShareFolderFilesAsync(
                    shareItem.ShareID,
                    shareItem.ShareFID,
                    fileIds.Count,
                    100);
                // A result with null Data adds nothing, and the loop condition then ends the loop.
                fileIds.AddRange(filesResult.Data?.Files.Select(f => f.FileId) ?? Enumerable.Empty<string>());
            }
            while (filesResult.Success && filesResult.Data?.Files.Count > 0 && fileIds.Count < filesResult.Data.TotalCount);

            // Only the last page's result is checked. If a later page fails, the error is shown
            // and nothing is copied, even when earlier ids were collected.
            if (filesResult.Success && filesResult.Data != null)
            {
                // 打开文件夹选择对话框
                var targetFolderId = await _dialogService.ShowFolderPickerAsync();
                // A null from the picker means the user cancelled, so the method returns without
                // copying and without a message.
                if (targetFolderId == null) return;

                var result = await _familyShareService.CopySharedFilesAsync(
                    fileIds, 
                    targetFolderId, 
                    shareItem.ShareID);
                if (result.Success)
                {
                    // The count shown is the number of ids sent to the copy call, not a figure
                    // taken from its result.
                    await _dialogService.ShowInfoAsync("复制成功", $"已复制 {fileIds.Count} 个文件到我的文件");
                }
                else
                {
                    await _dialogService.ShowErrorAsync("复制失败", result.ErrorMessage ?? "未知错误");
                }
            }
            else
            {
                await _dialogService.ShowErrorAsync("复制失败", $"无法获取共享文件列表：{filesResult.ErrorMessage ?? "未知错误"}");
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("复制失败", $"复制共享文件时发生错误：{ex.Message}");
        }
    }

    /// <summary>
    /// 取消共享
    /// </summary>
    [RelayCommand]
    private async Task CancelShareAsync(FamilyShareItem? shareItem)
    {
        if (shareItem == null) return;

        try
        {
            // On success the item is removed from the list and TotalCount is decremented locally,
            // without a reload; TotalPages is not recalculated. A failed result or an exception
            // leaves the list as it was and shows no dialog.
            var result = await _familyShareService.CancelShareAsync(shareItem.ShareID);
            if (result.Success)
            {
                ShareItems.Remove(shareItem);
                TotalCount--;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 下一页
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextPageAsync()
    {
        // Repeats the CanGoNext bound for callers that run the method directly. Changing
        // CurrentPage refreshes both commands' CanExecute before the reload.
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadSharesAsync();
        }
    }

    /// <summary>
    /// Both the page bound and the loading flag must allow it, so a second click during a load is
    /// disabled.
    /// </summary>
    private bool CanGoNext() => CurrentPage < TotalPages && !IsLoading;

    /// <summary>
    /// 上一页
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private async Task PreviousPageAsync()
    {
        // Stops at page 1, because page 0 would give a negative offset.
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadSharesAsync();
        }
    }

    private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;

    /// <summary>
    /// 显示所有
    /// </summary>
    [RelayCommand]
    private async Task ShowAllAsync()
    {
        // Setting the tab raises the three tab-flag notifications. The page goes back to 1 because
        // the old page's offset may lie beyond the new tab's item count.
        SelectedTabType = FamilyShareTabType.All;
        CurrentPage = 1;
        await LoadSharesAsync();
    }

    /// <summary>
    /// 显示他们共享的
    /// </summary>
    [RelayCommand]
    private async Task ShowOthersShareAsync()
    {
        // Same reset-and-reload sequence as ShowAll, for the other-people tab.
        SelectedTabType = FamilyShareTabType.Others;
        CurrentPage = 1;
        await LoadSharesAsync();
    }

    /// <summary>
    /// 显示我共享的
    /// </summary>
    [RelayCommand]
    private async Task ShowMyShareAsync()
    {
        // Same reset-and-reload sequence, for the user's own shares.
        SelectedTabType = FamilyShareTabType.Mine;
        CurrentPage = 1;
        await LoadSharesAsync();
    }

    /// <summary>
    /// 刷新
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Keeps the current tab and reloads from its first page.
        CurrentPage = 1;
        await LoadSharesAsync();
    }

    // ========== 计算属性 ==========

    /// <summary>
    /// 标签页选中状态
    /// </summary>
    public bool IsAllTabSelected => SelectedTabType == FamilyShareTabType.All;
    /// <summary>
    /// These computed flags do not raise their own notifications; OnSelectedTabTypeChanged raises
    /// all three whenever the tab changes.
    /// </summary>
    public bool IsOthersTabSelected => SelectedTabType == FamilyShareTabType.Others;
    public bool IsMineTabSelected => SelectedTabType == FamilyShareTabType.Mine;

    // ========== 详情加载 ==========

    private async Task LoadShareInfoDetailAsync(string shareId)
    {
        try
        {
            // Runs without awaiting from the selection hook, so several calls for different shares
            // can overlap.
            var result = await _familyShareService.GetShareInfoAsync(shareId);
            // 选中项已变时丢弃这次的结果，以免较早的请求后返回而覆盖当前共享的详情
            if (SelectedShareItem?.ShareID != shareId) return;
            if (result.Success && result.Data != null)
            {
                ShareInfoDetail = result.Data;
            }
            else
            {
                ShareInfoDetail = null;
            }
            // The statistics bar follows the selected share the same way.
            var statistics = await _familyShareService.GetStatisticsAsync(shareId);
            // Checked again after the second await, because the selection can change while the
            // statistics request is running.
            if (SelectedShareItem?.ShareID != shareId) return;
            // A failed statistics call clears the bar instead of leaving the previous share's
            // numbers.
            Statistics = statistics.Success ? statistics.Data : null;
        }
        catch (Exception)
        {
            // An exception clears both details and statistics, but only while this share is still
            // the one selected.
            if (SelectedShareItem?.ShareID != shareId) return;
            ShareInfoDetail = null;
            Statistics = null;
        }
    }

    // ========== 管理窗口 ==========

    /// <summary>
    /// 打开共享管理窗口
    /// </summary>
    [RelayCommand]
    private void OpenManagementWindow(FamilyShareItem? shareItem)
    {
        // Only raises the event; the host window creates the window.
        if (shareItem == null) return;
        ManagementWindowRequested?.Invoke(this, shareItem);
    }

    /// <summary>
    /// Clearing the selection clears the details and statistics synchronously, without any service
    /// call.
    /// </summary>
    partial void OnSelectedShareItemChanged(FamilyShareItem? value)
    {
        // Runs when SelectedShareItem is set to a different value, as the toolkit skips equal
        // values. A null selection clears the details right away.
        if (value != null)
        {
            // Fire-and-forget: the property setter cannot await. A load whose share is no longer
            // selected when it returns drops its result.
            _ = LoadShareInfoDetailAsync(value.ShareID);
        }
        else
        {
            ShareInfoDetail = null;
            Statistics = null;
        }
    }

    /// <summary>
    /// Called by the generated SelectedTabType setter after the value changes.
    /// </summary>
    partial void OnSelectedTabTypeChanged(FamilyShareTabType value)
    {
        OnPropertyChanged(nameof(IsAllTabSelected));
        OnPropertyChanged(nameof(IsOthersTabSelected));
        OnPropertyChanged(nameof(IsMineTabSelected));
    }
}
