/*
 * Backs the settings window: it loads stored preferences into bindable properties, lets commands
 * edit, validate, save and apply them, and runs upkeep actions such as clearing histories, opening
 * the backup window and registering the context menu. Call InitializeAsync after construction to
 * read stored values; until then the properties hold their field defaults. Saving goes through
 * StoreSettingsAsync, which validates, writes each key to the settings service, applies the theme
 * and passes concurrency and speed limits to the transfer service, and SaveSettingsAsync then also
 * closes the owner window. Shortcut rows start from a fixed default list, and only rows that
 * differ from it are stored, keyed by the enum name of their action.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Services.Platform;
using Talrovik.Views;

namespace Talrovik.ViewModels
{
    /// <summary>
    /// 设置窗口 ViewModel
    /// </summary>
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Services received through the constructor; the view model keeps no other link to them,
        /// and each command reaches its service only through these fields.
        /// </summary>
        private readonly ISettingsService _settingsService;
        private readonly ICacheService _cacheService;
        private readonly ITransferService _transferService;
        private readonly INotificationService _notificationService;
        private readonly IBackupService _backupService;
        private readonly IDialogService _dialogService;
        private readonly IFileAssociationService _fileAssociationService;
        private readonly ISearchService _searchService;

        /// <summary>
        /// The shortcut list's rows by the action each one names (stored under the action's name).
        /// </summary>
        private static readonly Dictionary<string, ShortcutAction> ShortcutRowActions = new()
        {
            ["打开文件"] = ShortcutAction.Open, ["删除"] = ShortcutAction.Delete, ["重命名"] = ShortcutAction.Rename,
            ["文件详情"] = ShortcutAction.ShowInfo, ["复制文件"] = ShortcutAction.Duplicate, ["星标"] = ShortcutAction.Star,
            ["后退"] = ShortcutAction.GoBack, ["上级目录"] = ShortcutAction.GoToParent, ["刷新"] = ShortcutAction.Refresh,
            ["搜索"] = ShortcutAction.Search, ["清除搜索"] = ShortcutAction.ClearSearch, ["关闭窗口"] = ShortcutAction.CloseWindow,
            ["最小化"] = ShortcutAction.Minimize
        };

        /// <summary>
        /// Each row's default key combination; only rows changed from it are stored.
        /// </summary>
        private readonly Dictionary<string, string> _defaultShortcuts;

        /// <summary>
        /// Rows whose current combination differs from the default captured at construction. Both
        /// the save and the validation use it, so a row set back to its default is neither stored
        /// nor checked. The lookup throws for a row whose Action is not a key of _defaultShortcuts.
        /// </summary>
        private IEnumerable<KeyboardShortcutItem> ChangedShortcuts => KeyboardShortcuts.Where(s => s.Shortcut != _defaultShortcuts[s.Action]);
        /// <summary>
        /// Window used to close the settings, to parent the backup dialog and to host the folder
        /// picker; it can be null until SetOwnerWindow is called.
        /// </summary>
        private Window? _ownerWindow;

        public SettingsViewModel(
            ISettingsService settingsService,
            ICacheService cacheService,
            ITransferService transferService,
            INotificationService notificationService,
            IBackupService backupService,
            IDialogService dialogService,
            IFileAssociationService fileAssociationService,
            ISearchService searchService,
            Window? ownerWindow = null)
        {
            _settingsService = settingsService;
            _cacheService = cacheService;
            _transferService = transferService;
            _notificationService = notificationService;
            _backupService = backupService;
            _dialogService = dialogService;
            _fileAssociationService = fileAssociationService;
            _searchService = searchService;
            _ownerWindow = ownerWindow;

            // 初始化默认值
            _downloadDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            
            // 初始化快捷键列表
            InitializeKeyboardShortcuts();
            // Captured right after the built-in list is created and before any saved overrides are
            // loaded, so it always holds the built-in combinations, not the user's.
            _defaultShortcuts = KeyboardShortcuts.ToDictionary(s => s.Action, s => s.Shortcut);
        }

        /// <summary>
        /// 设置owner窗口
        /// </summary>
        public void SetOwnerWindow(Window window)
        {
            _ownerWindow = window;
        }

        #region 常规设置

        /// <summary>
        /// 最小化到托盘
        /// </summary>
        [ObservableProperty]
        private bool _minimizeToTray;

        /// <summary>
        /// 关闭时最小化
        /// </summary>
        [ObservableProperty]
        private bool _minimizeOnClose;

        /// <summary>
        /// 选中的主题
        /// </summary>
        [ObservableProperty]
        private string _selectedTheme = "跟随系统";

        /// <summary>
        /// 可用主题列表
        /// </summary>
        public ObservableCollection<string> AvailableThemes { get; } = new()
        {
            "亮色", "暗色", "跟随系统"
        };

        /// <summary>
        /// 选中的语言
        /// </summary>
        [ObservableProperty]
        private string _selectedLanguage = "简体中文";

        /// <summary>
        /// 可用语言列表
        /// </summary>
        public ObservableCollection<string> AvailableLanguages { get; } = new()
        {
            "简体中文", "繁体中文", "English"
        };

        #endregion

        #region 传输设置

        /// <summary>
        /// 下载目录
        /// </summary>
        [ObservableProperty]
        private string _downloadDirectory;

        /// <summary>
        /// 最大同时下载数
        /// </summary>
        [ObservableProperty]
        private int _maxConcurrentDownloads = 3;

        /// <summary>
        /// 限制下载速度
        /// </summary>
        [ObservableProperty]
        private bool _limitDownloadSpeed;

        /// <summary>
        /// 下载速度限制（KB/s）
        /// </summary>
        [ObservableProperty]
        private int _downloadSpeedLimit = 1024;

        /// <summary>
        /// 下载完成后动作
        /// </summary>
        [ObservableProperty]
        private string _downloadCompleteAction = "无操作";

        /// <summary>
        /// 下载完成后动作列表
        /// </summary>
        public ObservableCollection<string> DownloadCompleteActions { get; } = new()
        {
            "无操作", "打开文件夹", "通知"
        };

        /// <summary>
        /// 同时下载任务数列表
        /// </summary>
        public ObservableCollection<int> ConcurrentDownloadOptions { get; } = new()
        {
            1, 2, 3, 4, 5, 6, 7, 8, 9, 10
        };

        #endregion

        #region 上传设置

        /// <summary>
        /// 最大同时上传数
        /// </summary>
        [ObservableProperty]
        private int _maxConcurrentUploads = 3;

        /// <summary>
        /// 限制上传速度
        /// </summary>
        [ObservableProperty]
        private bool _limitUploadSpeed;

        /// <summary>
        /// 上传速度限制（KB/s）
        /// </summary>
        [ObservableProperty]
        private int _uploadSpeedLimit = 1024;

        /// <summary>
        /// 跳过已存在的文件
        /// </summary>
        [ObservableProperty]
        private bool _skipExistingFiles;

        /// <summary>
        /// 同时上传任务数列表
        /// </summary>
        public ObservableCollection<int> ConcurrentUploadOptions { get; } = new()
        {
            1, 2, 3, 4, 5, 6, 7, 8, 9, 10
        };

        #endregion

        #region 缓存与存储

        /// <summary>
        /// 缓存大小（字节）
        /// </summary>
        [ObservableProperty]
        private long _cacheSize;

        /// <summary>
        /// 搜索历史记录数
        /// </summary>
        [ObservableProperty]
        private int _searchHistoryCount;

        /// <summary>
        /// 播放历史记录数
        /// </summary>
        [ObservableProperty]
        private int _playHistoryCount;

        #endregion

        #region 快捷键说明

        /// <summary>
        /// 快捷键列表
        /// </summary>
        public ObservableCollection<KeyboardShortcutItem> KeyboardShortcuts { get; } = new();

        #endregion

        #region 右键菜单集成

        /// <summary>
        /// 右键菜单是否已注册
        /// </summary>
        [ObservableProperty]
        private bool _isContextMenuRegistered;

        /// <summary>
        /// 右键菜单状态文本
        /// </summary>
        [ObservableProperty]
        private string _contextMenuStatusText = "未注册";

        #endregion

        /// <summary>
        /// 初始化设置
        /// </summary>
        public async Task InitializeAsync()
        {
            // Everything is read in a single pass; nothing here refreshes the properties later.
            await LoadSettingsAsync();
        }

        /// <summary>
        /// 加载设置
        /// </summary>
        private async Task LoadSettingsAsync()
        {
            try
            {
                // 常规设置
                MinimizeToTray = await _settingsService.GetSettingAsync<bool>("MinimizeToTray");
                // Missing boolean settings are taken as false, as returned by the service.
                MinimizeOnClose = await _settingsService.GetSettingAsync<bool>("MinimizeOnClose");
                var savedTheme = await _settingsService.GetSettingAsync<string>("Theme");
                // An empty or missing theme is treated as "Auto", and any unknown stored value
                // also maps to the follow-system entry in ConvertThemeToDisplay.
                SelectedTheme = ConvertThemeToDisplay(string.IsNullOrEmpty(savedTheme) ? "Auto" : savedTheme);
                
                var savedLanguage = await _settingsService.GetSettingAsync<string>("Language");
                SelectedLanguage = string.IsNullOrEmpty(savedLanguage) ? "简体中文" : savedLanguage;

                // 传输设置
                var savedDownloadDir = await _settingsService.GetSettingAsync<string>("DownloadDirectory");
                // Keeps the UserProfile\Downloads default set in the constructor when nothing has
                // been stored.
                DownloadDirectory = string.IsNullOrEmpty(savedDownloadDir) ? DownloadDirectory : savedDownloadDir;
                MaxConcurrentDownloads = await _settingsService.GetSettingAsync<int>("MaxConcurrentDownloads");
                // Zero counts as "never saved", so a stored 0 comes back as 3; the same rule gives
                // the 1024 KB/s default for both speed limits.
                if (MaxConcurrentDownloads == 0) MaxConcurrentDownloads = 3;
                LimitDownloadSpeed = await _settingsService.GetSettingAsync<bool>("LimitDownloadSpeed");
                DownloadSpeedLimit = await _settingsService.GetSettingAsync<int>("DownloadSpeedLimit");
                if (DownloadSpeedLimit == 0) DownloadSpeedLimit = 1024;
                
                var savedAction = await _settingsService.GetSettingAsync<string>("DownloadCompleteAction");
                DownloadCompleteAction = string.IsNullOrEmpty(savedAction) ? "无操作" : savedAction;

                // 上传设置
                MaxConcurrentUploads = await _settingsService.GetSettingAsync<int>("MaxConcurrentUploads");
                if (MaxConcurrentUploads == 0) MaxConcurrentUploads = 3;
                LimitUploadSpeed = await _settingsService.GetSettingAsync<bool>("LimitUploadSpeed");
                UploadSpeedLimit = await _settingsService.GetSettingAsync<int>("UploadSpeedLimit");
                if (UploadSpeedLimit == 0) UploadSpeedLimit = 1024;
                SkipExistingFiles = await _settingsService.GetSettingAsync<bool>("SkipExistingFiles");

                // 快捷键设置: the rows changed in an earlier save
                var savedShortcuts = await _settingsService.GetSettingAsync<Dictionary<string, string>>("KeyboardShortcuts") ?? new();
                for (var i = 0; i < KeyboardShortcuts.Count; i++)
                {
                    var row = KeyboardShortcuts[i];
                    // Each row's display name is mapped to its ShortcutAction and looked up by
                    // that enum's name. A row whose name is missing from ShortcutRowActions would
                    // throw here, and the catch below would stop the rest of the load.
                    if (savedShortcuts.TryGetValue(ShortcutRowActions[row.Action].ToString(), out var combo))
                    {
                        // The row is replaced, not edited in place, so the collection raises a
                        // replace notification and a bound list redraws it. The description is
                        // kept from the default row.
                        KeyboardShortcuts[i] = new KeyboardShortcutItem(row.Action, combo, row.Description);
                    }
                }

                // 更新统计信息
                await UpdateStatisticsAsync();
                
                // 更新右键菜单状态
                await UpdateContextMenuStatusAsync();

                // 应用设置到服务
                ApplyTransferSettings();
            }
            catch (Exception)
            {
                // 加载失败不影响使用，使用默认值
            }
        }

        /// <summary>
        /// 更新统计信息
        /// </summary>
        private async Task UpdateStatisticsAsync()
        {
            // 缓存统计
            CacheSize = 0;

            // 搜索历史统计
            SearchHistoryCount = _searchService.GetSearchHistory().Count;

            // 播放历史统计 - 暂时使用默认值
            PlayHistoryCount = 0;
        }

        #region 命令

        /// <summary>
        /// 浏览下载目录
        /// </summary>
        [RelayCommand]
        private async Task BrowseDownloadDirectoryAsync()
        {
            try
            {
                // Prefers the owner window and falls back to the desktop main window, since the
                // storage provider belongs to a window.
                Window? window = _ownerWindow;
                if (window == null)
                {
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    {
                        window = desktop.MainWindow;
                    }
                }
                
                if (window == null)
                {
                    _notificationService.ShowError("无法打开文件夹选择对话框，请重启应用后重试", 3.0);
                    return;
                }
                
                var storageProvider = window.StorageProvider;

                var options = new FolderPickerOpenOptions
                {
                    Title = "选择下载文件夹",
                    AllowMultiple = false
                };

                var result = await storageProvider.OpenFolderPickerAsync(options);
                // An empty result means the user cancelled the picker; the directory and
                // notifications stay unchanged.
                if (result.Count > 0)
                {
                    var folder = result[0];
                    // The change stays in memory until a save or apply stores it.
                    DownloadDirectory = folder.Path.LocalPath;
                    _notificationService.ShowSuccess("下载目录已更改", 3.0);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"选择下载目录失败: {ex.Message}", 3.0);
            }
        }

        /// <summary>
        /// 打开下载文件夹
        /// </summary>
        [RelayCommand]
        private void OpenDownloadFolder()
        {
            try
            {
                // Whitespace-only paths count as unset, as in ValidateSettings.
                if (string.IsNullOrWhiteSpace(DownloadDirectory))
                {
                    _notificationService.ShowWarning("下载目录未设置", 3.0);
                    return;
                }

                // Creating the folder first lets the shell open it even before the first download.
                if (!Directory.Exists(DownloadDirectory))
                {
                    Directory.CreateDirectory(DownloadDirectory);
                }

                // With shell execute and the "open" verb, the operating system opens the directory
                // in its default file manager.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = DownloadDirectory,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"无法打开下载文件夹: {ex.Message}", 3.0);
            }
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        [RelayCommand]
        private async Task SaveSettingsAsync()
        {
            // The window closes only when validation and every write succeed; otherwise it stays
            // open with the error already shown.
            if (await StoreSettingsAsync())
            {
                _notificationService.ShowSuccess("设置已保存", 3.0);

                // 关闭窗口
                _ownerWindow?.Close();
            }
        }

        /// <summary>
        /// 验证、保存并应用设置（不关闭窗口）
        /// </summary>
        private async Task<bool> StoreSettingsAsync()
        {
            // Keys are written one after another, so a failure partway leaves the earlier keys
            // saved and the later ones at their old stored values.
            try
            {
                // 验证设置
                if (!ValidateSettings())
                    return false;

                // 保存常规设置
                await _settingsService.SaveSettingAsync("MinimizeToTray", MinimizeToTray);
                await _settingsService.SaveSettingAsync("MinimizeOnClose", MinimizeOnClose);
                
                // 保存并应用主题
                var themeMode = ConvertThemeFromDisplay(SelectedTheme);
                await _settingsService.SaveSettingAsync("Theme", themeMode);
                // The theme takes effect at once, before the remaining keys are written.
                App.ChangeTheme(themeMode);
                
                await _settingsService.SaveSettingAsync("Language", SelectedLanguage);

                // 保存传输设置
                await _settingsService.SaveSettingAsync("DownloadDirectory", DownloadDirectory);
                await _settingsService.SaveSettingAsync("MaxConcurrentDownloads", MaxConcurrentDownloads);
                await _settingsService.SaveSettingAsync("LimitDownloadSpeed", LimitDownloadSpeed);
                await _settingsService.SaveSettingAsync("DownloadSpeedLimit", DownloadSpeedLimit);
                await _settingsService.SaveSettingAsync("DownloadCompleteAction", DownloadCompleteAction);

                // 保存上传设置
                await _settingsService.SaveSettingAsync("MaxConcurrentUploads", MaxConcurrentUploads);
                await _settingsService.SaveSettingAsync("LimitUploadSpeed", LimitUploadSpeed);
                await _settingsService.SaveSettingAsync("UploadSpeedLimit", UploadSpeedLimit);
                await _settingsService.SaveSettingAsync("SkipExistingFiles", SkipExistingFiles);

                // 保存快捷键: the changed rows replace their action's default shortcuts on the next start
                await _settingsService.SaveSettingAsync("KeyboardShortcuts", ChangedShortcuts
                    .ToDictionary(s => ShortcutRowActions[s.Action].ToString(), s => s.Shortcut));

                // 应用设置到服务
                ApplyTransferSettings();
                // Reached only when validation and every write succeeded; callers use this to
                // decide on closing or on the success message.
                return true;
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"保存设置失败: {ex.Message}", 3.0);
                return false;
            }
        }

        /// <summary>
        /// 取消设置
        /// </summary>
        [RelayCommand]
        private void CancelSettings()
        {
            // Unsaved edits are dropped; nothing is written or applied.
            _ownerWindow?.Close();
        }

        /// <summary>
        /// 应用设置
        /// </summary>
        [RelayCommand]
        private async Task ApplySettingsAsync()
        {
            try
            {
                // 验证设置
                if (!ValidateSettings())
                    return;

                // StoreSettingsAsync repeats the validation and saves without closing the window.
                if (await StoreSettingsAsync())
                {
                    _notificationService.ShowSuccess("设置已应用", 3.0);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"应用设置失败: {ex.Message}", 3.0);
            }
        }

        /// <summary>
        /// 清除缓存
        /// </summary>
        [RelayCommand]
        private async Task ClearCacheAsync()
        {
            try
            {
                await _cacheService.ClearAsync();
                // Refreshes the counters so the bound statistics match after clearing.
                await UpdateStatisticsAsync();
                _notificationService.ShowSuccess("缓存已清除", 3.0);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"清除缓存失败: {ex.Message}", 3.0);
            }
        }

        /// <summary>
        /// 清除播放历史
        /// </summary>
        [RelayCommand]
        private async Task ClearPlayHistoryAsync()
        {
            try
            {
                // No history store is touched here; the statistics refresh sets the play count to
                // 0 and the success message follows.
                await Task.CompletedTask;
                await UpdateStatisticsAsync();
                _notificationService.ShowSuccess("播放历史已清除", 3.0);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"清除播放历史失败: {ex.Message}", 3.0);
            }
        }

        /// <summary>
        /// 清除搜索历史
        /// </summary>
        [RelayCommand]
        private async Task ClearSearchHistoryAsync()
        {
            try
            {
                _searchService.ClearSearchHistory();
                await UpdateStatisticsAsync();
                _notificationService.ShowSuccess("搜索历史已清除", 3.0);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"清除搜索历史失败: {ex.Message}", 3.0);
            }
        }

        /// <summary>
        /// 重置所有设置为默认值
        /// </summary>
        [RelayCommand]
        private async Task ResetAllSettingsAsync()
        {
            try
            {
                // 重置常规设置
                MinimizeToTray = false;
                // The theme is not part of this reset and keeps its current selection, and the
                // shortcut rows are not reset either.
                MinimizeOnClose = false;
                SelectedLanguage = "简体中文";

                // 重置传输设置
                DownloadDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                MaxConcurrentDownloads = 3;
                LimitDownloadSpeed = false;
                DownloadSpeedLimit = 1024;
                DownloadCompleteAction = "无操作";

                // 重置上传设置
                MaxConcurrentUploads = 3;
                LimitUploadSpeed = false;
                UploadSpeedLimit = 1024;
                SkipExistingFiles = false;

                // 保存默认设置
                await SaveSettingsAsync();

                _notificationService.ShowSuccess("所有设置已重置为默认值", 3.0);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"重置设置失败: {ex.Message}", 3.0);
            }
        }

        /// <summary>
        /// 重置快捷键为默认值
        /// </summary>
        [RelayCommand]
        private void ResetDefaultShortcuts()
        {
            try
            {
                // Rebuilds the rows from the built-in list; the change is stored only on the next
                // save or apply.
                InitializeKeyboardShortcuts();
                _notificationService.ShowSuccess("快捷键已重置为默认值", 3.0);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"重置快捷键失败: {ex.Message}", 3.0);
            }
        }

        /// <summary>
        /// 打开备份/恢复窗口
        /// </summary>
        [RelayCommand]
        private void OpenBackup()
        {
            try
            {
                // Unlike the folder picker there is no main-window fallback, so the backup window
                // needs an owner set through the constructor or SetOwnerWindow.
                if (_ownerWindow == null)
                {
                    _notificationService.ShowWarning("无法打开备份窗口", 3.0);
                    return;
                }

                // 使用 Avalonia Window 的显示方式
                var backupWindow = new BackupWindow(_backupService, _dialogService, _notificationService);
                // ShowDialog returns a task that is not awaited, so this method returns while the
                // dialog is still open.
                backupWindow.ShowDialog(_ownerWindow);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"打开备份窗口失败: {ex.Message}", 3.0);
            }
        }
        
        /// <summary>
        /// 注册右键菜单
        /// </summary>
        [RelayCommand]
        private async Task RegisterContextMenuAsync()
        {
            try
            {
                var success = await _fileAssociationService.RegisterContextMenuAsync();
                if (success)
                {
                    // The status is read again from the service, not assumed from the success
                    // flag.
                    await UpdateContextMenuStatusAsync();
                    _notificationService.ShowSuccess("右键菜单注册成功", 3.0);
                }
                else
                {
                    // A false result is reported with a hint to run as administrator; no exception
                    // is involved.
                    _notificationService.ShowError("右键菜单注册失败，请以管理员身份运行应用", 3.0);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"注册右键菜单失败: {ex.Message}", 3.0);
            }
        }
        
        /// <summary>
        /// 取消注册右键菜单
        /// </summary>
        [RelayCommand]
        private async Task UnregisterContextMenuAsync()
        {
            try
            {
                var success = await _fileAssociationService.UnregisterContextMenuAsync();
                if (success)
                {
                    await UpdateContextMenuStatusAsync();
                    _notificationService.ShowSuccess("右键菜单已取消注册", 3.0);
                }
                else
                {
                    _notificationService.ShowError("取消注册失败，请以管理员身份运行应用", 3.0);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"取消注册右键菜单失败: {ex.Message}", 3.0);
            }
        }
        
        /// <summary>
        /// 更新右键菜单状态
        /// </summary>
        private async Task UpdateContextMenuStatusAsync()
        {
            try
            {
                // The text is derived from the flag so both stay consistent: true gives "已注册",
                // false "未注册".
                IsContextMenuRegistered = await _fileAssociationService.IsContextMenuRegisteredAsync();
                ContextMenuStatusText = IsContextMenuRegistered ? "已注册" : "未注册";
            }
            catch (Exception)
            {
                // When the check itself throws, the flag is set to false but the text shows the
                // unknown state, not "未注册".
                IsContextMenuRegistered = false;
                ContextMenuStatusText = "未知";
            }
        }
        
        /// <summary>
        /// 验证设置
        /// </summary>
        private bool ValidateSettings()
        {
            // 验证下载目录
            if (string.IsNullOrWhiteSpace(DownloadDirectory))
            {
                _notificationService.ShowError("请选择下载目录", 3.0);
                return false;
            }

            // 验证下载目录是否存在或可以创建
            try
            {
                // Validation also creates the directory, so a valid but missing path exists on
                // disk after a save.
                if (!Directory.Exists(DownloadDirectory))
                {
                    Directory.CreateDirectory(DownloadDirectory);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"下载目录无效: {ex.Message}", 3.0);
                return false;
            }

            // 验证速度限制
            if (LimitDownloadSpeed && DownloadSpeedLimit <= 0)
            {
                _notificationService.ShowError("下载速度限制必须大于0", 3.0);
                return false;
            }

            if (LimitUploadSpeed && UploadSpeedLimit <= 0)
            {
                _notificationService.ShowError("上传速度限制必须大于0", 3.0);
                return false;
            }

            // 验证快捷键: a changed row must be a key combination such as "Ctrl+Shift+K"
            foreach (var shortcut in ChangedShortcuts)
            {
                try
                {
                    // Avalonia's KeyGesture.Parse throws for text it cannot read as a key and
                    // modifiers; the thrown error is replaced by a message naming the row and its
                    // text.
                    KeyGesture.Parse(shortcut.Shortcut);
                }
                catch (Exception)
                {
                    _notificationService.ShowError($"快捷键格式无效: {shortcut.Action} {shortcut.Shortcut}", 3.0);
                    return false;
                }
            }

            // Reaching here means every check passed; each failure above already showed its own
            // message.
            return true;
        }

        /// <summary>
        /// 应用传输设置到服务
        /// </summary>
        private void ApplyTransferSettings()
        {
            try
            {
                // 设置最大并发数
                _transferService.SetMaxConcurrentDownloads(MaxConcurrentDownloads);
                _transferService.SetMaxConcurrentUploads(MaxConcurrentUploads);

                // 设置速度限制
                if (LimitDownloadSpeed)
                {
                    // The settings hold KB/s and the service gets the value times 1024, so 1024
                    // becomes 1048576; switching the limit off sends 0.
                    _transferService.SetDownloadSpeedLimit(DownloadSpeedLimit * 1024);
                }
                else
                {
                    _transferService.SetDownloadSpeedLimit(0);
                }

                if (LimitUploadSpeed)
                {
                    _transferService.SetUploadSpeedLimit(UploadSpeedLimit * 1024);
                }
                else
                {
                    _transferService.SetUploadSpeedLimit(0);
                }
            }
            catch (Exception)
            {
                // 应用失败不影响保存，忽略错误
            }
        }

        #endregion

        #region 快捷键管理

        /// <summary>
        /// 初始化快捷键列表
        /// </summary>
        private void InitializeKeyboardShortcuts()
        {
            // Clearing first lets this serve both first setup and the reset command without
            // duplicating rows. Each Action here must also be a key of ShortcutRowActions, or
            // loading and saving throw for that row.
            KeyboardShortcuts.Clear();
            KeyboardShortcuts.Add(new KeyboardShortcutItem("打开文件", "Enter", "打开所选文件或文件夹"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("删除", "Delete", "删除所选文件到回收站"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("重命名", "F2", "重命名所选文件"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("文件详情", "Ctrl+I", "查看文件详细信息"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("复制文件", "Ctrl+D", "复制所选文件"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("星标", "Ctrl+S", "添加或移除星标"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("后退", "Ctrl+[", "返回上一个文件夹"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("上级目录", "Ctrl+Up", "导航到父目录"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("刷新", "F5", "刷新当前列表"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("搜索", "Ctrl+F", "聚焦到搜索框"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("清除搜索", "Esc", "清除搜索结果"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("关闭窗口", "Ctrl+W", "关闭当前窗口"));
            KeyboardShortcuts.Add(new KeyboardShortcutItem("最小化", "Ctrl+M", "最小化窗口"));
        }

        #endregion

        #region 显示辅助方法

        /// <summary>
        /// 格式化缓存大小
        /// </summary>
        public string FormatCacheSize()
        {
            // Turns the byte count into text such as "1.5MB".
            return FormatByteSize(CacheSize);
        }
        
        /// <summary>
        /// 格式化字节大小（静态辅助方法）
        /// </summary>
        private static string FormatByteSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unitIndex = 0;

            // Divides by 1024 until below 1024 or the unit is TB: 1536 gives one division, 1.5 and
            // index 1, so "1.5KB"; 512 stays at index 0.
            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            // Bytes print as whole numbers, for example "512B", and larger units with up to two
            // decimals, for example "1.5KB".
            return unitIndex == 0 ? $"{size:0}{units[unitIndex]}" : $"{size:0.##}{units[unitIndex]}";
        }

        /// <summary>
        /// 将主题模式转换为显示文本
        /// </summary>
        private static string ConvertThemeToDisplay(string themeMode)
        {
            // Any value other than Light or Dark, including an empty one, is shown as the
            // follow-system option.
            return themeMode switch
            {
                "Light" => "亮色",
                "Dark" => "暗色",
                "Auto" => "跟随系统",
                _ => "跟随系统"
            };
        }

        /// <summary>
        /// 将显示文本转换为主题模式
        /// </summary>
        private static string ConvertThemeFromDisplay(string displayText)
        {
            // Inverse of ConvertThemeToDisplay; any unlisted text is stored as "Auto".
            return displayText switch
            {
                "亮色" => "Light",
                "暗色" => "Dark",
                "跟随系统" => "Auto",
                _ => "Auto"
            };
        }

        #endregion
    }
}
