/*
 * Shows one page of shares at a time and runs the commands that change them through IShareService.
 * LoadSharesAsync is the central refresh: it turns CurrentPage into an offset, fetches that page,
 * replaces the contents of Shares and recomputes the totals. Most commands call it again after the
 * service reports success. CancelShareAsync instead removes the item locally. The paging commands
 * are enabled from CurrentPage, TotalPages and IsLoading. Exceptions from the service or the UI
 * are caught and dropped, so a failed action leaves the list as it was.
 */
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Talrovik.ViewModels
{
    public partial class ShareListViewModel :ObservableObject
    {
        /// <summary>
        /// The same service instance backs every command and is also handed to the settings
        /// dialog's view model.
        /// </summary>
        private readonly IShareService _shareService;

        [ObservableProperty]
        private ObservableCollection<ShareItem> _shares = new();

        [ObservableProperty]
        private ShareItem? _selectedShare;

        /// <summary>
        /// Changing IsLoading re-evaluates both paging commands, so they are disabled while a page
        /// is being fetched.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
        private bool _isLoading;

        /// <summary>
        /// The page number is 1-based; LoadSharesAsync subtracts one before multiplying by
        /// PageSize.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
        private int _currentPage = 1;

        /// <summary>
        /// Starting at 1 means both paging commands stay disabled until the first load sets a real
        /// total.
        /// </summary>
        [ObservableProperty]
        private int _totalPages = 1;

        [ObservableProperty]
        private int _totalCount;

        private const int PageSize = 40;

        public ShareListViewModel(IShareService shareService)
        {
            _shareService = shareService;
        }

        /// <summary>
        /// Because CurrentPage starts at 1, the first call fetches offset 0.
        /// </summary>
        public async Task InitializeAsync()
        {
            await LoadSharesAsync();
        }

        [RelayCommand]
        private async Task LoadSharesAsync()
        {
            IsLoading = true;

            try
            {
                // Worked example: on page 3 the offset is (3 - 1) * 40 = 80, so items 80 through
                // 119 are requested.
                int offset = (CurrentPage - 1) * PageSize;
                var result = await _shareService.GetShareListAsync(offset, PageSize);

                // When the call fails or returns no data, Shares and the totals keep their
                // previous values.
                if (result.Success && result.Data != null)
                {
                    // The collection is cleared and refilled rather than replaced, so the bound
                    // instance stays the same and raises change notifications for each item.
                    Shares.Clear();
                    foreach (var share in result.Data.Shares)
                    {
                        Shares.Add(share);
                    }

                    TotalCount = result.Data.TotalCount;
                    // Worked example: 81 shares give ceil(81 / 40.0) = 3 pages, while 0 shares
                    // give 0 pages, which leaves Next disabled because 1 < 0 is false.
                    TotalPages = (int)Math.Ceiling((double)TotalCount / PageSize);

                    // TotalPages has no NotifyCanExecuteChangedFor attribute, so the paging
                    // commands must be told here that their state may have changed.
                    PreviousPageCommand.NotifyCanExecuteChanged();
                    NextPageCommand.NotifyCanExecuteChanged();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Clearing the flag in finally re-enables paging even when the fetch throws.
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task CreateShareAsync()
        {
            try
            {
                // A parent window exists only under the classic desktop lifetime; under any other
                // lifetime the command does nothing.
                var desktop = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                var parentWindow = desktop?.MainWindow;

                // 如果没有主窗口，直接返回
                if (parentWindow == null)
                {
                    return;
                }

                var selectedFiles = await CloudFilePickerDialog.ShowDialogAsync(
                    parentWindow,
                    allowMultipleSelection: true
                );

                // 检查是否选中了文件
                if (selectedFiles == null || selectedFiles.Count == 0)
                {
                    return;
                }

                // Only the file IDs of the picked items are passed on to the share calls.
                var fileIds = selectedFiles.Select(f => f.FileId).ToList();

                // 创建分享
                await CreateShareWithFilesAsync(fileIds);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The flow is precheck, then create with a fresh receive code, then reload; any step that
        /// fails stops the chain silently.
        /// </summary>
        private async Task CreateShareWithFilesAsync(List<string> fileIds)
        {
            // 如果文件ID列表为空，直接返回
            if (fileIds == null || fileIds.Count == 0)
            {
                return;
            }

            try
            {
                // 先进行预检查
                var precheck = await _shareService.PreCheckShareAsync(fileIds);
                // Both the outer result and the inner Data.Success must be true, and a null Data
                // counts as a failure.
                if (!precheck.Success || precheck.Data?.Success != true)
                {
                    return;
                }

                // 创建分享
                string receiveCode = GenerateRandomCode(4);
                // A new 4-character receive code is generated for every share created this way.
                var result = await _shareService.CreateShareAsync(fileIds, receiveCode, 7, false, null);

                // 如果创建成功，刷新列表
                if (result.Success)
                {
                    await LoadSharesAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task CancelShareAsync(ShareItem? share)
        {
            if (share == null)
            {
                return;
            }

            try
            {
                // After a successful cancel the item is removed locally without a reload, so
                // TotalCount and TotalPages keep their old values until the next load.
                var result = await _shareService.CancelShareAsync(share.ShareCode);
                if (result.Success)
                {
                    Shares.Remove(share);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shares the item again: a cancelled or expired share gets a new term from its duration.
        /// </summary>
        [RelayCommand]
        private async Task ShareAsync(ShareItem? share)
        {
            if (share == null)
            {
                return;
            }

            try
            {
                var result = await _shareService.ReShareAsync(share.ShareCode);
                if (result.Success)
                {
                    await LoadSharesAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the settings dialog on the item (receive code, duration, auto renewal, access
        /// accounts, skip-login); a save reloads the list.
        /// </summary>
        [RelayCommand]
        private async Task OpenSettingsAsync(ShareItem? share)
        {
            // The pattern match both requires the desktop lifetime and binds its non-null
            // MainWindow as the dialog's owner.
            if (share == null || Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } mainWindow })
            {
                return;
            }

            // The dialog's view model closes the window it is given, so it gets the dialog itself.
            var dialog = new ShareSettingsDialog();
            dialog.DataContext = new ShareSettingsDialogViewModel(_shareService, share, dialog);
            // The list reloads only when the dialog closes with true; any other close leaves it
            // unchanged.
            if (await dialog.ShowDialog<bool>(mainWindow))
            {
                await LoadSharesAsync();
            }
        }

        /// <summary>
        /// Makes the share a long-term link: a duration of -1 days has no expiry.
        /// </summary>
        [RelayCommand]
        private async Task SetLongTermLinkAsync(ShareItem? share)
        {
            if (share == null)
            {
                return;
            }

            try
            {
                // Only the duration is sent here, so the receive code and renewal setting are not
                // part of this request.
                var result = await _shareService.UpdateShareAsync(share.ShareCode, shareDuration: -1);
                if (result.Success)
                {
                    await LoadSharesAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task ToggleSkipLoginAsync(ShareItem? share)
        {
            if (share == null)
            {
                return;
            }

            try
            {
                // The new state is computed from the item's current local flag, so a stale item
                // sends the opposite of whatever it shows.
                bool newSkipLoginState = !share.SkipLoginDown;
                var result = await _shareService.SetSkipLoginDownloadAsync(
                    share.ShareCode,
                    newSkipLoginState
                );

                if (result.Success)
                {
                    // The item is updated before the reload, so it shows the new state even if
                    // that reload fails.
                    share.SkipLoginDown = newSkipLoginState;
                    await LoadSharesAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task UpdateShareAsync(ShareItem? share)
        {
            if (share == null)
            {
                return;
            }

            try
            {
                // The item's current field values are sent as they stand, so any edits bound to
                // the item are pushed in a single call.
                var result = await _shareService.UpdateShareAsync(
                    shareCode: share.ShareCode,
                    receiveCode: share.ReceiveCode,
                    shareDuration: share.ShareDuration,
                    autoRenewal: share.AutoRenewal
                );

                if (result.Success)
                {
                    await LoadSharesAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task CopyLinkAsync(ShareItem? share)
        {
            if (share == null)
            {
                return;
            }

            try
            {
                // Builds two lines of text, the share URL followed by the receive code, each after
                // a label.
                string shareInfo = $"分享链接: {share.ShareUrl}\n提取码: {share.ReceiveCode}";

                // Copied through the clipboard monitor, which then knows it as the app's own text.
                App.GetService<Services.Platform.IClipboardMonitorService>()?.SetText(shareInfo);
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task CopyCodeAsync(ShareItem? share)
        {
            if (share == null)
            {
                return;
            }

            try
            {
                // Unlike CopyLinkAsync, the share code goes straight to the main window's
                // clipboard; without a desktop lifetime or a clipboard nothing is copied.
                if (
                    Avalonia.Application.Current?.ApplicationLifetime
                        is IClassicDesktopStyleApplicationLifetime desktop
                )
                {
                    var window = desktop.MainWindow;
                    var clipboard = window?.Clipboard;
                    if (clipboard != null)
                    {
                        await clipboard.SetTextAsync(share.ShareCode);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand(CanExecute = nameof(CanGoNext))]
        private async Task NextPageAsync()
        {
            // The guard is repeated because the command can be executed without checking
            // CanExecute first.
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                await LoadSharesAsync();
            }
        }

        /// <summary>
        /// Both conditions are read again whenever IsLoading or CurrentPage changes, and after each
        /// load.
        /// </summary>
        private bool CanGoNext()
        {
            return CurrentPage < TotalPages && !IsLoading;
        }

        [RelayCommand(CanExecute = nameof(CanGoPrevious))]
        private async Task PreviousPageAsync()
        {
            // On page 1 this does nothing, which keeps the offset from going negative.
            if (CurrentPage > 1)
            {
                CurrentPage--;
                await LoadSharesAsync();
            }
        }

        private bool CanGoPrevious()
        {
            return CurrentPage > 1 && !IsLoading;
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // A refresh always returns to the first page and does not reload the page the user was
            // on.
            CurrentPage = 1;
            await LoadSharesAsync();
        }

        private string GenerateRandomCode(int length)
        {
            // The 36 symbols are drawn uniformly by the cryptographic generator, so a 4-character
            // code has 36^4 = 1,679,616 possible values.
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(
                Enumerable
                    .Range(0, length)
                    .Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)])
                    .ToArray()
            );
        }
    }
}
