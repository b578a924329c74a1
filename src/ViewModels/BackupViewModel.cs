/*
 * View model for a backup screen that keeps six fixed categories, loads the cloud records of the
 * selected one through IBackupService, and exposes derived flags for the view to bind to.
 * Selecting a category starts a load only after InitializeAsync has set the view-ready flag, so
 * the selection made in the constructor sends no request. Each load cancels the previous load's
 * token and checks its own token after the service call, so a slower, older result is dropped. Two
 * commands use the owner window's folder picker: one uploads a local folder and then refreshes,
 * and the other downloads a backup record into a chosen folder.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels
{
    public partial class BackupViewModel : ObservableObject
    {
        private readonly IBackupService _backupService;
        private readonly IDialogService _dialogService;
        private readonly INotificationService _notificationService;
        private Window? _owner;
        /// <summary>
        /// Belongs to the latest load and is replaced on every LoadCategoryDataAsync call. It is
        /// only checked after the service call returns and is never passed to the service.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        [ObservableProperty]
        private ObservableCollection<BackupCategory> _categories = new();

        /// <summary>
        /// Every derived property that reads the category key or the record list is re-announced
        /// when the selection changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsFolderCategory))]
        [NotifyPropertyChangedFor(nameof(IsPhotoCategory))]
        [NotifyPropertyChangedFor(nameof(ShowDataGrid))]
        [NotifyPropertyChangedFor(nameof(RecordCountText))]
        [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
        private BackupCategory? _selectedCategory;

        /// <summary>
        /// These notifications fire only when the collection instance is replaced.
        /// LoadCategoryDataAsync mutates it with Clear and Add instead, so its finally block raises
        /// them by hand.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCloudBackups))]
        [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
        [NotifyPropertyChangedFor(nameof(ShowDataGrid))]
        [NotifyPropertyChangedFor(nameof(RecordCountText))]
        private ObservableCollection<BackupListItem> _cloudBackupRecords = new();

        [ObservableProperty]
        private BackupListItem? _selectedCloudBackup;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
        private bool _isLoading;

        public bool HasCloudBackups => CloudBackupRecords.Count > 0;

        /// <summary>
        /// True after a load that returned no items or failed, and never while a load is running.
        /// </summary>
        public bool ShowEmptyState => !IsLoading && !HasCloudBackups;

        public bool IsFolderCategory => SelectedCategory?.Key == "folder";

        public bool IsPhotoCategory => SelectedCategory?.Key == "photos";

        /// <summary>
        /// The photo category never shows the grid, even when it has records.
        /// </summary>
        public bool ShowDataGrid => !IsPhotoCategory && HasCloudBackups;

        /// <summary>
        /// With three records this gives the count in parentheses with a suffix. With zero records
        /// it gives an empty string.
        /// </summary>
        public string RecordCountText => CloudBackupRecords.Count > 0 ? $"({CloudBackupRecords.Count}条记录)" : "";

        [ObservableProperty]
        private string _statusMessage = "";

        /// <summary>
        /// Set only by InitializeAsync; until then, selection changes do not load anything.
        /// </summary>
        private bool _viewReady;

        partial void OnSelectedCategoryChanged(BackupCategory? value)
        {
            if (value != null && _viewReady)
            {
                // The task is discarded because LoadCategoryDataAsync catches its own exceptions.
                _ = LoadCategoryDataAsync(value);
            }
        }

        public BackupViewModel(IBackupService backupService, IDialogService dialogService, INotificationService notificationService, Window? owner = null)
        {
            _backupService = backupService;
            _dialogService = dialogService;
            _notificationService = notificationService;
            _owner = owner;

            InitializeCategories();
        }

        private void InitializeCategories()
        {
            Categories = new ObservableCollection<BackupCategory>
            {
                new BackupCategory { Key = "photos", Title = "相册", Description = "照片和视频备份", Icon = "📷", LastBackupInfo = "暂无备份" },
                new BackupCategory { Key = "contacts", Title = "通讯录", Description = "联系人备份", Icon = "👤", LastBackupInfo = "暂无备份" },
                new BackupCategory { Key = "sms", Title = "短信", Description = "短信消息备份", Icon = "💬", LastBackupInfo = "暂无备份" },
                new BackupCategory { Key = "wechat", Title = "微信文件", Description = "微信文件备份", Icon = "💚", LastBackupInfo = "暂无备份" },
                new BackupCategory { Key = "bookmarks", Title = "网址", Description = "浏览器书签备份", Icon = "🔗", LastBackupInfo = "暂无备份" },
                new BackupCategory { Key = "folder", Title = "文件夹", Description = "文件夹备份与同步", Icon = "📁", LastBackupInfo = "暂无备份" }
            };
            // This goes through the generated setter, so OnSelectedCategoryChanged runs, but
            // _viewReady is still false here and nothing loads.
            SelectedCategory = Categories.FirstOrDefault();
        }

        public void SetOwner(Window owner)
        {
            _owner = owner;
        }

        public async Task InitializeAsync()
        {
            _viewReady = true;
            // Skips the load if one is already marked as running.
            if (SelectedCategory != null && !IsLoading)
            {
                await LoadCategoryDataAsync(SelectedCategory);
            }
        }

        private async Task LoadCategoryDataAsync(BackupCategory category)
        {
            // Marks any running load as stale; that load discards its result when its awaited call
            // returns.
            _loadCts?.Cancel();

            var cts = new CancellationTokenSource();
            _loadCts = cts;

            IsLoading = true;
            StatusMessage = $"正在加载{category.Title}数据...";
            // Clearing at the start leaves the list empty while the request is pending.
            CloudBackupRecords.Clear();

            try
            {
                ApiResponse<System.Collections.Generic.List<BackupListItem>> response;

                // Every paged call gets 0 as its first argument, and the page sizes differ by
                // category as written.
                switch (category.Key)
                {
                    case "photos":
                        response = await _backupService.GetPhotoAlbumsAsync(0);
                        break;
                    case "contacts":
                        response = await _backupService.GetContactsListAsync(0, 115);
                        break;
                    case "sms":
                        response = await _backupService.GetSmsContactsListAsync(0, 50);
                        break;
                    case "wechat":
                        response = await _backupService.GetWeChatFilesAsync(0, 50);
                        break;
                    case "bookmarks":
                        response = await _backupService.GetBookmarksAsync();
                        break;
                    case "folder":
                        response = await _backupService.GetFolderBackupFilesAsync(0, 50);
                        break;
                    default:
                        // An unrecognised key becomes a failed response, so the else branch below
                        // reports it like a server error.
                        response = new ApiResponse<System.Collections.Generic.List<BackupListItem>>
                        {
                            Success = false,
                            ErrorMessage = "未知分类"
                        };
                        break;
                }

                // If a newer load has started or the selection has moved, this load returns
                // without touching the list or the category. The finally block also leaves
                // IsLoading to the newer load.
                if (cts.IsCancellationRequested || category != SelectedCategory)
                    return;

                if (response.Success && response.Data != null)
                {
                    foreach (var item in response.Data)
                    {
                        CloudBackupRecords.Add(item);
                    }
                    // RecordCount counts all returned items, including those without a Time.
                    category.RecordCount = response.Data.Count;

                    if (response.Data.Count > 0)
                    {
                        // Only dated items choose the date. Example: with 5 items of which 3 have
                        // a Time, the newest of those 3 gives the date, and the text ends with 5
                        // items.
                        var itemsWithTime = response.Data.Where(i => i.Time != null).ToList();
                        if (itemsWithTime.Count > 0)
                        {
                            var lastItem = itemsWithTime.OrderByDescending(i => i.Time).First();
                            category.LastBackupInfo = $"{lastItem.Time:yyyy-MM-dd} · {response.Data.Count}项";
                        }
                        else
                        {
                            category.LastBackupInfo = $"{response.Data.Count}项";
                        }
                    }
                    else
                    {
                        // An empty but successful response is shown differently from a failure.
                        category.LastBackupInfo = "暂无数据";
                    }

                    StatusMessage = "";
                }
                else
                {
                    category.LastBackupInfo = "加载失败";
                    StatusMessage = response.ErrorMessage ?? "加载失败";
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation exception is swallowed silently; the newer load owns the UI
                // state.
                return;
            }
            catch (Exception ex)
            {
                // Errors from a stale load are dropped so they cannot overwrite the newer load's
                // status.
                if (!cts.IsCancellationRequested)
                {
                    StatusMessage = $"加载失败: {ex.Message}";
                    category.LastBackupInfo = "加载失败";
                }
            }
            finally
            {
                // Only the current load clears IsLoading. A cancelled load leaves it true for its
                // successor to reset.
                if (!cts.IsCancellationRequested)
                {
                    IsLoading = false;
                    OnPropertyChanged(nameof(HasCloudBackups));
                    OnPropertyChanged(nameof(ShowEmptyState));
                    OnPropertyChanged(nameof(ShowDataGrid));
                    OnPropertyChanged(nameof(IsPhotoCategory));
                    OnPropertyChanged(nameof(RecordCountText));
                }
            }
        }

        /// <summary>
        /// Reloading cancels any load already running for another category.
        /// </summary>
        [RelayCommand]
        private async Task Refresh()
        {
            if (SelectedCategory != null)
            {
                await LoadCategoryDataAsync(SelectedCategory);
            }
        }

        [RelayCommand]
        private async Task SyncToCloud()
        {
            // Without an owner window there is no storage provider, so the command does nothing
            // until SetOwner is called.
            if (_owner == null) return;

            try
            {
                var storageProvider = _owner.StorageProvider;

                var folderPicker = new FolderPickerOpenOptions
                {
                    Title = "选择要同步到云端的文件夹",
                    AllowMultiple = false
                };

                var result = await storageProvider.OpenFolderPickerAsync(folderPicker);
                if (result.Count > 0)
                {
                    var folder = result[0];
                    var localPath = folder.Path.LocalPath;

                    StatusMessage = $"正在备份: {localPath}";

                    // The tuple holds the current count, the total and the file name. Progress<T>
                    // posts each report to the context captured at construction.
                    var progress = new Progress<(int, int, string)>(p =>
                    {
                        StatusMessage = $"备份中: {p.Item3} ({p.Item1}/{p.Item2})";
                    });

                    // The third element of the result is ignored.
                    var (uploaded, total, _) = await _backupService.BackupFolderAsync(localPath, null, progress);

                    // This counts as success if at least one file was uploaded or there was
                    // nothing to upload. Example: 0/0 and 2/4 both succeed, while 0/4 is reported
                    // as an error.
                    if (uploaded > 0 || total == 0)
                    {
                        _notificationService.ShowSuccess($"备份完成，已上传 {uploaded}/{total} 个文件", 3);
                        // This refreshes the currently selected category, which need not be the
                        // folder category.
                        await Refresh();
                    }
                    else
                    {
                        _notificationService.ShowError($"备份失败: 上传了 {uploaded}/{total} 个文件", 3);
                    }
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"备份失败: {ex.Message}", 3);
            }
            finally
            {
                // This runs after the awaited Refresh, so it also clears any status message that
                // Refresh set.
                StatusMessage = "";
            }
        }

        [RelayCommand]
        private async Task SyncFromCloud()
        {
            // A selected cloud item is required because its Id identifies what to download.
            if (_owner == null || SelectedCloudBackup == null) return;

            try
            {
                var storageProvider = _owner.StorageProvider;

                var folderPicker = new FolderPickerOpenOptions
                {
                    Title = "选择保存位置",
                    AllowMultiple = false
                };

                var result = await storageProvider.OpenFolderPickerAsync(folderPicker);
                if (result.Count > 0)
                {
                    var folder = result[0];
                    var targetPath = folder.Path.LocalPath;

                    StatusMessage = $"正在从云端下载...";

                    var progress = new Progress<BackupProgress>(p =>
                    {
                        StatusMessage = $"下载中: {p.CurrentFile} ({p.Current}/{p.Total})";
                    });

                    // The list holds the backed-up folders, the download takes a backup record: the
                    // newest record of the selected folder.
                    var records = await _backupService.GetBackupRecordListAsync(BackupType.Folder, 0, 100);
                    // This scans the first 100 folder records, newest first by CreatedAt. It picks
                    // the first one whose RecordContent JSON has a cloudFolderCid equal to the
                    // selected item's Id. Content that is not valid JSON throws here, and the
                    // catch below reports it.
                    var record = records.Data?.OrderByDescending(r => r.CreatedAt).FirstOrDefault(r =>
                        r.RecordContent != null && Newtonsoft.Json.Linq.JObject.Parse(r.RecordContent)["cloudFolderCid"]?.ToString() == SelectedCloudBackup.Id);

                    // If no record matches, the selected item's own Id is passed instead.
                    var (success, count, dest, error) = await _backupService.DownloadBackupFromCloudAsync(
                        record?.Id ?? SelectedCloudBackup.Id,
                        targetPath,
                        progress);

                    if (success)
                    {
                        _notificationService.ShowSuccess($"下载完成，已下载 {count} 个文件到 {targetPath}", 3);
                    }
                    else
                    {
                        _notificationService.ShowError($"下载失败: {error}", 3);
                    }
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"下载失败: {ex.Message}", 3);
            }
            finally
            {
                // The status line is cleared after success, failure or an exception; the result is
                // shown only through the notification.
                StatusMessage = "";
            }
        }
    }
}
