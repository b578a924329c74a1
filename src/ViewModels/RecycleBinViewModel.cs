/*
 * Backs a paged recycle-bin view: it asks the recycle-bin service for one page of items at a time
 * by offset and page size, and fills Items and SelectedItems from the reply. Restore, permanent
 * delete and clear-all each follow the same path: check the selection or count, ask for
 * confirmation, call the service and, on success, reload the current page through LoadFilesAsync.
 * Permanent delete and clear-all also need a security key, which comes from a modal dialog owned
 * by the desktop main window. IsLoading is raised around each service call and lowered in finally
 * blocks, and IsAllSelected is recalculated after every selection change and every successful
 * load.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Views;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Talrovik.ViewModels
{
    public partial class RecycleBinViewModel : ObservableObject
    {
        /// <summary>
        /// The notification and dialog services are checked for null before each use. A missing
        /// dialog service means actions run without a confirmation prompt, while a missing
        /// notification service only silences messages.
        /// </summary>
        private readonly IRecycleBinService _recycleBinService;
        private readonly INotificationService _notificationService;
        private readonly IDialogService _dialogService;

        [ObservableProperty]
        private ObservableCollection<RecycleBinItem> _items = new();

        /// <summary>
        /// Holds the same item objects as Items, so selection tests such as Contains work by
        /// reference and are emptied whenever Items is refilled.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<RecycleBinItem> _selectedItems = new();

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// One-based page index; the offset sent to the service is derived from it in
        /// LoadFilesAsync.
        /// </summary>
        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _totalPages = 1;

        [ObservableProperty]
        private int _totalCount;

        [ObservableProperty]
        private bool _isAllSelected;

        [ObservableProperty]
        private string _statusText = string.Empty;

        private string _rbPass = string.Empty;

        /// <summary>
        /// Items per page for both the request size and the page-count arithmetic.
        /// </summary>
        private const int PageSize = 40;

        public RecycleBinViewModel(
            IRecycleBinService recycleBinService,
            INotificationService notificationService,
            IDialogService dialogService)
        {
            _recycleBinService = recycleBinService;
            _notificationService = notificationService;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Loads the first page because CurrentPage starts at 1.
        /// </summary>
        public async Task InitializeAsync()
        {
            await LoadFilesAsync();
        }

        [RelayCommand]
        private async Task LoadFilesAsync()
        {
            IsLoading = true;
            StatusText = "加载中...";

            try
            {
                // Converts the one-based page to a zero-based offset, e.g. page 3 gives (3 - 1) *
                // 40 = 80.
                int offset = (CurrentPage - 1) * PageSize;
                var response = await _recycleBinService.GetRecycleBinFilesAsync(offset, PageSize);

                // If the call fails, Items and SelectedItems keep their previous contents and only
                // the status and an error message change.
                if (response.Success && response.Data != null)
                {
                    Items.Clear();
                    // The old selection refers to items that are no longer listed, so it is
                    // dropped along with them.
                    SelectedItems.Clear();

                    foreach (var item in response.Data.Items)
                    {
                        Items.Add(item);
                    }

                    TotalCount = response.Data.TotalCount;
                    // Rounds up so a partial last page counts, e.g. 81 items gives 81 / 40 =
                    // 2.025, so 3 pages. A count of 0 gives 0 pages, which blocks NextPage and any
                    // GoToPage request.
                    TotalPages = (int)Math.Ceiling(TotalCount / (double)PageSize);
                    _rbPass = response.Data.RbPass;
                    UpdateSelectAllState();

                    StatusText = $"共 {TotalCount} 个项目";
                }
                else
                {
                    StatusText = "加载失败";
                    _notificationService?.ShowError(response.ErrorMessage ?? "获取回收站列表失败", 3);
                }
            }
            catch (Exception ex)
            {
                StatusText = "加载失败";
                _notificationService?.ShowError($"加载失败: {ex.Message}", 3);
            }
            finally
            {
                // Runs even when this load is nested inside another command, so the outer
                // command's loading flag is lowered here and again in its own finally.
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RestoreAsync()
        {
            try
            {
                if (SelectedItems.Count == 0)
                {
                    _notificationService?.ShowWarning("请选择要还原的文件", 3);
                    return;
                }

                // Count and ids are captured before the dialog is awaited, so the confirmation
                // text, the request and the success message all describe the same set.
                int selectedCount = SelectedItems.Count;
                var itemIds = SelectedItems.Select(f => f.Id).ToList();

                if (_dialogService != null)
                {
                    var confirmResult = await _dialogService.ShowConfirmAsync(
                        "还原文件",
                        $"确定要还原选中的 {selectedCount} 个项目吗？");

                    if (!confirmResult)
                    {
                        return;
                    }
                }

                // Set only after confirmation, so the indicator does not show while the user is
                // answering the dialog.
                IsLoading = true;

                var restoreResponse = await _recycleBinService.RestoreFilesAsync(itemIds);

                if (restoreResponse.Success)
                {
                    _notificationService?.ShowSuccess($"已还原 {selectedCount} 个项目", 3);
                    SelectedItems.Clear();
                    // Reloads the current page rather than removing items locally, so counts and
                    // page numbers come from the server.
                    await LoadFilesAsync();
                }
                else
                {
                    _notificationService?.ShowError(restoreResponse.ErrorMessage ?? "还原文件失败", 3);
                }
            }
            catch (Exception ex)
            {
                _notificationService?.ShowError($"还原失败: {ex.Message}", 3);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Same sequence as RestoreAsync, with a security key required after the confirmation; a
        /// null key from the dialog ends the command without calling the service.
        /// </summary>
        [RelayCommand]
        private async Task DeletePermanentlyAsync()
        {
            try
            {
                if (SelectedItems.Count == 0)
                {
                    _notificationService?.ShowWarning("请选择要删除的文件", 3);
                    return;
                }

                int selectedCount = SelectedItems.Count;
                var itemIds = SelectedItems.Select(f => f.Id).ToList();

                if (_dialogService != null)
                {
                    var confirmResult = await _dialogService.ShowConfirmAsync(
                        "确认删除",
                        $"确定要彻底删除选中的 {selectedCount} 个项目吗？此操作不可恢复。");

                    if (!confirmResult)
                    {
                        return;
                    }
                }

                string? securityKey = await ShowSecurityKeyDialogAsync();
                if (securityKey == null)
                {
                    return;
                }

                IsLoading = true;

                var deleteResponse = await _recycleBinService.DeletePermanentlyAsync(itemIds, securityKey);

                if (deleteResponse.Success)
                {
                    _notificationService?.ShowSuccess($"已彻底删除 {selectedCount} 个项目", 3);
                    SelectedItems.Clear();
                    await LoadFilesAsync();
                }
                else
                {
                    _notificationService?.ShowError(deleteResponse.ErrorMessage ?? "删除文件失败", 3);
                }
            }
            catch (Exception ex)
            {
                _notificationService?.ShowError($"删除失败: {ex.Message}", 3);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task ClearAllAsync()
        {
            try
            {
                // Uses the count from the last successful load, not a fresh query, to decide that
                // the bin is already empty.
                if (TotalCount == 0)
                {
                    _notificationService?.ShowInfo("回收站已为空", 3);
                    return;
                }

                if (_dialogService != null)
                {
                    var confirmResult = await _dialogService.ShowConfirmAsync(
                        "清空回收站",
                        "确定要清空回收站吗？此操作将彻底删除所有项目且不可恢复。");

                    if (!confirmResult)
                    {
                        return;
                    }
                }

                string? securityKey = await ShowSecurityKeyDialogAsync();
                if (securityKey == null)
                {
                    return;
                }

                IsLoading = true;

                // Clears the whole bin using only the key; it does not depend on the current page
                // or the selection.
                var clearResponse = await _recycleBinService.ClearRecycleBinAsync(securityKey);

                if (clearResponse.Success)
                {
                    _notificationService?.ShowSuccess("回收站已清空", 3);
                    Items.Clear();
                    SelectedItems.Clear();
                    // An empty bin has only its first page.
                    CurrentPage = 1;
                    await LoadFilesAsync();
                }
                else
                {
                    _notificationService?.ShowError(clearResponse.ErrorMessage ?? "清空回收站失败", 3);
                }
            }
            catch (Exception ex)
            {
                _notificationService?.ShowError($"清空失败: {ex.Message}", 3);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Does nothing on the last page, so the page index never exceeds TotalPages.
        /// </summary>
        [RelayCommand]
        private async Task NextPageAsync()
        {
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                await LoadFilesAsync();
            }
        }

        [RelayCommand]
        private async Task PreviousPageAsync()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                await LoadFilesAsync();
            }
        }

        /// <summary>
        /// Out-of-range page numbers are ignored silently, with no reload and no message.
        /// </summary>
        [RelayCommand]
        private async Task GoToPageAsync(int pageNumber)
        {
            if (pageNumber >= 1 && pageNumber <= TotalPages)
            {
                CurrentPage = pageNumber;
                await LoadFilesAsync();
            }
        }

        /// <summary>
        /// Returns to the first page before reloading, so a shrinking bin cannot leave the view on
        /// a page past the end.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync()
        {
            CurrentPage = 1;
            await LoadFilesAsync();
        }

        /// <summary>
        /// Adds or removes the item in SelectedItems by reference and leaves the item's IsSelected
        /// property as it is.
        /// </summary>
        [RelayCommand]
        private void ToggleItemSelection(RecycleBinItem item)
        {
            if (SelectedItems.Contains(item))
            {
                SelectedItems.Remove(item);
            }
            else
            {
                SelectedItems.Add(item);
            }
            UpdateSelectAllState();
        }

        [RelayCommand]
        private void ToggleSelectAll()
        {
            // The direction depends on the current flag, so a partial selection (flag false) turns
            // into select-all, and a full selection turns into select-none.
            var selectAll = !IsAllSelected;
            SelectedItems.Clear();
            foreach (var item in Items)
            {
                // The rows' check boxes show IsSelected, so it follows the selection.
                item.IsSelected = selectAll;
                if (selectAll)
                {
                    SelectedItems.Add(item);
                }
            }
            UpdateSelectAllState();
        }

        /// <summary>
        /// Nothing else keeps this flag current; the selection commands and every successful load
        /// call this.
        /// </summary>
        private void UpdateSelectAllState()
        {
            IsAllSelected = Items.Count > 0 && SelectedItems.Count == Items.Count;
        }

        /// <summary>
        /// Returns the entered password only when the dialog closes with true. It returns null on
        /// cancel, when there is no desktop main window, or on any exception, and callers treat
        /// null as abort.
        /// </summary>
        private async Task<string?> ShowSecurityKeyDialogAsync()
        {
            try
            {
                var dialogVM = App.GetService<SecurityKeyInputDialogViewModel>();
                var dialog = new SecurityKeyInputDialog(dialogVM);
                Window? ownerWindow = null;
                if (Avalonia.Application.Current?.ApplicationLifetime is
                    IClassicDesktopStyleApplicationLifetime desktop)
                {
                    ownerWindow = desktop.MainWindow;
                }

                // A modal dialog needs an owner, so without a classic desktop main window the
                // dialog is never shown.
                if (ownerWindow == null)
                {
                    _notificationService?.ShowError("无法打开安全密钥验证窗口", 3);
                    return null;
                }

                var result = await dialog.ShowDialog<bool>(ownerWindow);
                return result ? dialogVM.Password : null;
            }
            catch (Exception)
            {
                _notificationService?.ShowError("安全密钥验证失败，请重试", 3);
                return null;
            }
        }
    }
}
