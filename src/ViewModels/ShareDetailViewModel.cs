using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 分享详情窗口 ViewModel
/// </summary>
public partial class ShareDetailViewModel : ObservableObject
{
    private readonly IShareService _shareService;
    private Window? _dialogWindow;

    [ObservableProperty]
    private ShareItem _shareInfo;

    [ObservableProperty]
    private string _shareUrl = string.Empty;

    /// <summary>
    /// 访问次数（访问用户记录条数）
    /// </summary>
    [ObservableProperty]
    private int _visitCount;

    [ObservableProperty]
    private ObservableCollection<FileNode> _fileList = new();

    [ObservableProperty]
    private ObservableCollection<AccessUser> _accessUserList = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// The list item is shown at once; the detail, file list and access users are then loaded in
    /// the background, since the window itself starts no load.
    /// </summary>
    public ShareDetailViewModel(IShareService shareService, ShareItem shareItem)
    {
        _shareService = shareService;
        _shareInfo = shareItem;
        _shareUrl = shareItem.ShareUrl;
        _ = LoadAsync();
    }

    /// <summary>
    /// 设置对话框窗口（用于关闭和剪贴板）
    /// </summary>
    public void SetDialogWindow(Window window)
    {
        _dialogWindow = window;
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var detail = await _shareService.GetShareDetailAsync(ShareInfo.ShareCode);
            if (detail.Success && detail.Data != null)
            {
                ShareInfo = detail.Data.ShareInfo;
                ShareUrl = detail.Data.ShareInfo.ShareUrl;
                FileList.Clear();
                foreach (var file in detail.Data.FileList)
                {
                    FileList.Add(file);
                }
            }
            else
            {
                ErrorMessage = detail.ErrorMessage ?? "获取分享详情失败";
            }

            // The access users are loaded even when the detail failed; their failure adds no
            // message of its own.
            var users = await _shareService.GetAccessUserListAsync(ShareInfo.ShareCode);
            if (users.Success && users.Data != null)
            {
                AccessUserList.Clear();
                foreach (var user in users.Data)
                {
                    AccessUserList.Add(user);
                }
                VisitCount = AccessUserList.Count;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"获取分享详情失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CopyShareLinkAsync()
    {
        await CopyToClipboardAsync(ShareUrl);
    }

    /// <summary>
    /// Copies the link and the receive code on two lines, as the share list does.
    /// </summary>
    [RelayCommand]
    private async Task CopyShareCodeAsync()
    {
        await CopyToClipboardAsync($"分享链接: {ShareUrl}\n提取码: {ShareInfo.ReceiveCode}");
    }

    [RelayCommand]
    private async Task CancelShareAsync()
    {
        try
        {
            var result = await _shareService.CancelShareAsync(ShareInfo.ShareCode);
            if (result.Success)
            {
                // Closing with true tells the owner that the share is gone.
                _dialogWindow?.Close(true);
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "取消分享失败";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"取消分享失败: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Close()
    {
        _dialogWindow?.Close(false);
    }

    private async Task CopyToClipboardAsync(string text)
    {
        try
        {
            var clipboard = _dialogWindow?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
            }
        }
        catch (Exception)
        {
        }
    }
}
