/*
 * Shows shares the user has received, one page of 40 at a time, fetched through the share service.
 * CurrentPage sets the offset of each load. The count and page totals are worked out from how full
 * the returned page is. Commands save a share into SaveDirectoryId, drop an entry from the shown
 * page, clear the whole list through the service, and copy a share code to the desktop clipboard.
 * The paging commands change CurrentPage and then reload. Errors are swallowed everywhere, so the
 * view keeps its previous state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;
using System.Threading.Tasks;

namespace Talrovik.ViewModels;

/// <summary>
/// 接收的分享 ViewModel
/// </summary>
public partial class ReceivedShareViewModel : ObservableObject
{
    private readonly IShareService _shareService;

    [ObservableProperty]
    private ObservableCollection<ReceiveItem> _receivedShares = new();

    [ObservableProperty]
    private ReceiveItem? _selectedItem;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private string _saveDirectoryId = "0";

    private const int PageSize = 40;

    public ReceivedShareViewModel(IShareService shareService)
    {
        _shareService = shareService;
    }

    /// <summary>
    /// Loads whichever page CurrentPage holds, which is 1 on a new instance.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadReceivedSharesAsync();
    }

    /// <summary>
    /// 加载接收的分享
    /// </summary>
    [RelayCommand]
    private async Task LoadReceivedSharesAsync()
    {
        IsLoading = true;
        try
        {
            // Example: page 3 gives an offset of (3 - 1) * 40 = 80.
            var offset = (CurrentPage - 1) * PageSize;
            var response = await _shareService.GetReceiveListAsync(offset, PageSize);

            // On failure or null Data, the list, count and page totals keep their earlier values.
            if (response.Success && response.Data != null)
            {
                ReceivedShares.Clear();
                foreach (var item in response.Data)
                {
                    ReceivedShares.Add(item);
                }

                // Example: page 2 returning 40 items gives TotalCount 80 and TotalPages 3, while
                // 12 items gives 52 and 2. The count only reaches as far as the current page.
                TotalCount = offset + ReceivedShares.Count;
                // A full page means another page may follow. A short or empty page is the last one,
                // which blocks NextPage.
                TotalPages = ReceivedShares.Count >= PageSize ? CurrentPage + 1 : CurrentPage;
            }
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

    /// <summary>
    /// 转存至我的文件
    /// </summary>
    [RelayCommand]
    private async Task SaveToMyFilesAsync(ReceiveItem? item)
    {
        if (item == null) return;

        try
        {
            // Sends the share code along with the current SaveDirectoryId as the target.
            var response = await _shareService.ReceiveShareAsync(item.ShareCode, string.Empty, SaveDirectoryId);
            if (response.Success)
            {
                // 刷新列表
                await LoadReceivedSharesAsync();
            }
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    /// <summary>
    /// 移除记录
    /// </summary>
    [RelayCommand]
    private void Remove(ReceiveItem? item)
    {
        if (item == null) return;

        try
        {
            // Only the shown collection changes, and the share service is not called.
            ReceivedShares.Remove(item);
            TotalCount--;
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    /// <summary>
    /// 清空接收记录
    /// </summary>
    [RelayCommand]
    private async Task ClearAllAsync()
    {
        try
        {
            var response = await _shareService.ClearReceiveListAsync();
            if (response.Success)
            {
                // Local state is reset only after the service reports success.
                ReceivedShares.Clear();
                TotalCount = 0;
                TotalPages = 1;
                CurrentPage = 1;
            }
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    /// <summary>
    /// 复制分享码
    /// </summary>
    [RelayCommand]
    private async Task CopyShareCodeAsync(ReceiveItem? item)
    {
        if (item == null) return;

        try
        {
            // The clipboard is reached through the main window of a classic desktop lifetime.
            // Under any other lifetime, or without a main window, nothing is copied.
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var clipboard = desktop.MainWindow?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(item.ShareCode);
                }
            }
        }
        catch (Exception)
        {
            // 静默处理错误
        }
    }

    /// <summary>
    /// 下一页
    /// </summary>
    [RelayCommand]
    private async Task NextPageAsync()
    {
        // TotalPages only exceeds CurrentPage after a full page, so paging stops at the first
        // short or empty page.
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadReceivedSharesAsync();
        }
    }

    /// <summary>
    /// 上一页
    /// </summary>
    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadReceivedSharesAsync();
        }
    }

    /// <summary>
    /// 刷新
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Going back to page 1 also resets the TotalPages estimate when the load succeeds.
        CurrentPage = 1;
        await LoadReceivedSharesAsync();
    }
}
