/*
 * Backs a dialog that collects the settings for sharing a list of files and folders, creates the
 * share through IShareService and then shows link text the user can copy. CreateAsync checks the
 * receive code and file list, turns the form values into service arguments, and on success fills
 * CreatedShare, ShareUrl and CopyText and sets IsShareCreated. The dialog closes through
 * RequestClose, whose flag tells the window whether a share exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 创建分享窗口 ViewModel
/// </summary>
public partial class CreateShareDialogViewModel : ObservableObject
{
    private readonly IShareService _shareService;
    private readonly Window? _owner;

    /// <summary>
    /// 创建成功的分享
    /// </summary>
    public ShareItem? CreatedShare { get; private set; }

    [ObservableProperty]
    private ObservableCollection<FileNode> _selectedFiles = new();

    [ObservableProperty]
    private string _receiveCode = string.Empty;

    /// <summary>
    /// Index into the expireDays table in CreateAsync; the default 2 selects 7 days. An index
    /// outside 0–4 throws there, and the catch shows the exception in ErrorMessage.
    /// </summary>
    [ObservableProperty]
    private int _selectedDurationIndex = 2;

    [ObservableProperty]
    private bool _autoRenewal;

    [ObservableProperty]
    private bool _hasReceiveLimit;

    /// <summary>
    /// Sent to the service only while HasReceiveLimit is true; otherwise 0 is passed.
    /// </summary>
    [ObservableProperty]
    private int _receiveUserLimit = 10;

    /// <summary>
    /// Comma-separated user IDs; CreateAsync splits and trims them.
    /// </summary>
    [ObservableProperty]
    private string _accessUserIds = string.Empty;

    [ObservableProperty]
    private bool _skipLogin;

    [ObservableProperty]
    private bool _isCreating;

    [ObservableProperty]
    private bool _isShareCreated;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _shareUrl = string.Empty;

    [ObservableProperty]
    private string _copyText = string.Empty;

    [ObservableProperty]
    private bool _isCopied;

    /// <summary>
    /// 请求关闭窗口事件
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// Copies the incoming files into SelectedFiles and pre-fills a random receive code, so the
    /// form can be submitted unchanged.
    /// </summary>
    public CreateShareDialogViewModel(IShareService shareService, List<FileNode> filesToShare, Window? owner = null)
    {
        _shareService = shareService;
        _owner = owner;

        foreach (var file in filesToShare)
        {
            SelectedFiles.Add(file);
        }

        GenerateCode();
    }

    [RelayCommand]
    private void GenerateCode()
    {
        // Each of the 4 characters is drawn independently from these 36 with a cryptographic RNG,
        // giving 36^4 = 1,679,616 possible codes.
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        ReceiveCode = new string(Enumerable.Range(0, 4)
            .Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)])
            .ToArray());
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        try
        {
            ErrorMessage = string.Empty;

            // Only emptiness and a length of exactly 4 are checked here.
            if (string.IsNullOrWhiteSpace(ReceiveCode) || ReceiveCode.Length != 4)
            {
                ErrorMessage = "提取码必须是4位数字或字母";
                return;
            }

            if (SelectedFiles.Count == 0)
            {
                ErrorMessage = "没有选择要分享的文件";
                return;
            }

            IsCreating = true;

            // SelectedDurationIndex maps to days: 0→1, 1→3, 2→7, 3→15, 4→30.
            int[] expireDays = { 1, 3, 7, 15, 30 };
            int expireDay = expireDays[SelectedDurationIndex];

            List<string>? accessUids = null;
            if (!string.IsNullOrWhiteSpace(AccessUserIds))
            {
                // An input of " a, ,b" becomes ["a", "b"]: the whitespace-only entry is trimmed to
                // empty and dropped. A blank field sends null instead of an empty list.
                accessUids = AccessUserIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => id.Trim())
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToList();
            }

            // Folders contribute their CategoryId and files their FileId. Empty IDs are dropped,
            // so fileIds can be shorter than SelectedFiles.
            var fileIds = SelectedFiles.Select(f => f.IsDirectory ? f.CategoryId : f.FileId)
                                      .Where(id => !string.IsNullOrEmpty(id))
                                      .ToList();

            var response = await _shareService.CreateShareAsync(
                fileIds,
                ReceiveCode!,
                expireDay,
                AutoRenewal,
                accessUids,
                HasReceiveLimit ? ReceiveUserLimit : 0
            );

            if (response.Success && response.Data != null)
            {
                CreatedShare = response.Data;

                // Skip-login is set in a second call that uses the new ShareCode. If this call
                // throws, CreatedShare is already set but IsShareCreated stays false, and the
                // error is shown.
                if (SkipLogin)
                {
                    await _shareService.SetSkipLoginDownloadAsync(CreatedShare.ShareCode, true);
                }

                ShareUrl = CreatedShare.ShareUrl;
                // The code from the server replaces the local one, so the copied text matches the
                // share.
                ReceiveCode = CreatedShare.ReceiveCode;
                CopyText = $"链接: {CreatedShare.ShareUrl}\n提取码: {CreatedShare.ReceiveCode}";
                IsShareCreated = true;
            }
            else
            {
                ErrorMessage = response.ErrorMessage ?? "创建分享失败";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"创建分享异常：{ex.Message}";
        }
        finally
        {
            // Also runs after the early validation returns, where it resets a flag that was never
            // set.
            IsCreating = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Passes IsShareCreated, so closing after a successful create still reports true.
        RequestClose?.Invoke(IsShareCreated);
    }

    [RelayCommand]
    private async Task CopyShareLinkAsync()
    {
        try
        {
            // Copied through the clipboard monitor, so its own link opens no receive dialog; without
            // the monitor nothing is copied and IsCopied stays false.
            if (App.GetService<Services.Platform.IClipboardMonitorService>() is { } clipboard)
            {
                clipboard.SetText(CopyText);
                IsCopied = true;
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    [RelayCommand]
    private void CloseSuccess()
    {
        RequestClose?.Invoke(true);
    }
}
