/*
 * Runs the main window of a file-storage client. It holds the page of files for the open remote
 * folder, the current sidebar module and the child view models for every module, and it turns user
 * commands into calls on the injected services. Folder browsing keeps three things in step:
 * CurrentFolderId, the Breadcrumbs collection and a private back stack. Every move between folders
 * ends in LoadFilesAsync, which fills Files with one server page and then has ApplyFilterAndSort
 * rebuild FilteredAndSortedFiles; the selection-based commands read that rebuilt list.
 * NavigateToModuleAsync saves the All Files position when the user leaves it and restores it on
 * return. Most derived flags have no backing field, so the partial change hooks raise their
 * notifications by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Views;

namespace Talrovik.ViewModels;

/// <summary>
/// 主窗口ViewModel
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IFileService _fileService;
    private readonly IAuthService _authService;
    private readonly ITransferService _transferService;
    private readonly IUploadService _uploadService;
    private readonly IFileOpenService _fileOpenService;
    private readonly INotificationService _notificationService;
    private readonly IDialogService _dialogService;
    private readonly ILabelService _labelService;
    private readonly IShareService _shareService;
    private readonly IHiddenModeService _hiddenModeService;
    /// <summary>
    /// Child view models for the sidebar modules. Each one is exposed through a matching read-only
    /// property, and many of them are loaded by LoadModuleDataAsync when their module is opened.
    /// </summary>
    private readonly OfflineDownloadViewModel _offlineDownloadViewModel;
    private readonly RecentOperationViewModel _recentOperationViewModel;
    private readonly RecentUploadViewModel _recentUploadViewModel;
    private readonly RecentReceiveViewModel _recentReceiveViewModel;
    private readonly StarredFilesViewModel _starredFilesViewModel;
    private readonly LabelManagerViewModel _labelManagerViewModel;
    private readonly LabelFilesViewModel _labelFilesViewModel;
    private readonly LabelFilterViewModel _labelFilterViewModel;
    private readonly LocalDownloadViewModel _localDownloadViewModel;
    private readonly ShareListViewModel _shareListViewModel;
    private readonly FamilyShareViewModel _familyShareViewModel;
    private readonly RecycleBinViewModel _recycleBinViewModel;
    private readonly SocialViewModel _socialViewModel;
    private readonly ChatViewModel _chatViewModel;
    private readonly FriendsViewModel _friendsViewModel;
    private readonly LifeViewModel _lifeViewModel;
    private readonly HelpViewModel _helpViewModel;
    private readonly TransferViewModel _transferViewModel;
    private readonly SettingsViewModel _settingsViewModel;
    private readonly SearchViewModel _searchViewModel;
    private readonly MyListenViewModel _myListenViewModel;
    private readonly MyWatchViewModel _myWatchViewModel;
    private readonly BackupViewModel _backupViewModel;
    private readonly CredentialsViewModel _credentialsViewModel;
    private readonly NotesViewModel _notesViewModel;
    /// <summary>
    /// Set only while ToggleSelectAll flips IsSelected on every shown item. While it is true,
    /// OnSelectedFileChanged only refreshes the selection counters and leaves every item's check
    /// state alone, so a SelectedFile change during the loop cannot undo the bulk change.
    /// </summary>
    private bool _isBatchSelecting;

    /// <summary>
    /// 侧边栏空间使用情况文本 (如 "已用123.45MB/1GB")
    /// </summary>
    public string SpaceUsageText
    {
        get
        {
            // With no user loaded, both sides read as zero bytes instead of dereferencing a null
            // UserInfo.
            if (UserInfo == null)
                return "已用0B/0B";

            // Both sizes go through FormatByteSize. For example, 123456789 used bytes of
            // 1073741824 total gives "已用118MB/1GB".
            var used = FormatByteSize(UserInfo.UsedSpace);
            var total = FormatByteSize(UserInfo.TotalSpace);
            return $"已用{used}/{total}";
        }
    }

    /// <summary>
    /// 已用空间（格式化）
    /// </summary>
    public string UsedSpace => UserInfo != null ? FormatByteSize(UserInfo.UsedSpace) : "0B";

    /// <summary>
    /// 总空间（格式化）
    /// </summary>
    public string TotalSpace => UserInfo != null ? FormatByteSize(UserInfo.TotalSpace) : "0B";

    /// <summary>
    /// 空间使用百分比 (0-100)
    /// </summary>
    public double StorageUsagePercent => UserInfo != null && UserInfo.TotalSpace != 0
        ? (double)UserInfo.UsedSpace / UserInfo.TotalSpace * 100
        : 0;

    /// <summary>
    /// 当前是否处于存储模块主区域：兼容旧 StorageHome 值、实际存储子页和共享存储工作台。
    /// </summary>
    public bool IsStorageModuleActive =>
        CurrentModule is NavigationModule.StorageHome
        or NavigationModule.AllFiles
        or NavigationModule.CloudDownload
        or NavigationModule.RecentUpload
        or NavigationModule.RecentReceive
        or NavigationModule.RecentOperation
        or NavigationModule.MyListen
        or NavigationModule.MyWatch
        or NavigationModule.StarredFiles
        or NavigationModule.Labels
        or NavigationModule.LabelFiles
        or NavigationModule.LocalDownload
        or NavigationModule.ShareList
        or NavigationModule.ReceivedShare
        or NavigationModule.FamilyShare
        or NavigationModule.RecycleBin
        or NavigationModule.Backup
        or NavigationModule.Credentials
        or NavigationModule.Notes;

    #region 导航状态

    /// <summary>
    /// 存储是否选中
    /// </summary>
    public bool IsStorageSelected => IsStorageModuleActive;

    /// <summary>
    /// 社交是否选中
    /// </summary>
    public bool IsSocialSelected => CurrentModule == NavigationModule.Social;

    /// <summary>
    /// 115聊天是否选中
    /// </summary>
    public bool IsChatSelected => CurrentModule == NavigationModule.Chat;

    /// <summary>
    /// 吃喝玩乐是否选中
    /// </summary>
    public bool IsLifeSelected => CurrentModule == NavigationModule.Life;

    /// <summary>
    /// 帮助与反馈是否选中
    /// </summary>
    public bool IsHelpSelected => CurrentModule == NavigationModule.Help;

    /// <summary>
    /// 传输列表是否选中
    /// </summary>
    public bool IsTransferSelected => CurrentModule == NavigationModule.Transfer;

    #endregion

    #region 子菜单状态

    /// <summary>
    /// 全部文件是否选中
    /// </summary>
    public bool IsAllFilesSelected => CurrentModule == NavigationModule.AllFiles;

    /// <summary>
    /// 云下载是否选中
    /// </summary>
    public bool IsCloudDownloadSelected => CurrentModule == NavigationModule.CloudDownload;

    /// <summary>
    /// 最近上传是否选中
    /// </summary>
    public bool IsRecentUploadSelected => CurrentModule == NavigationModule.RecentUpload;

    /// <summary>
    /// 最近接收是否选中
    /// </summary>
    public bool IsRecentReceiveSelected => CurrentModule == NavigationModule.RecentReceive;

    /// <summary>
    /// 最近操作是否选中
    /// </summary>
    public bool IsRecentOperationSelected => CurrentModule == NavigationModule.RecentOperation;

    /// <summary>
    /// 收藏列表是否选中
    /// </summary>
    public bool IsStarredFilesSelected => CurrentModule == NavigationModule.StarredFiles;

    /// <summary>
    /// 标签管理是否选中
    /// </summary>
    public bool IsLabelsSelected =>
        CurrentModule == NavigationModule.Labels ||
        CurrentModule == NavigationModule.LabelFiles;

    /// <summary>
    /// 本地下载是否选中
    /// </summary>
    public bool IsLocalDownloadSelected => CurrentModule == NavigationModule.LocalDownload;

    /// <summary>
    /// 分享列表是否选中
    /// </summary>
    public bool IsShareListSelected => CurrentModule == NavigationModule.ShareList;

    /// <summary>
    /// 接收的分享是否选中
    /// </summary>
    public bool IsReceivedShareSelected => CurrentModule == NavigationModule.ReceivedShare;

    /// <summary>
    /// 亲属账号共享是否选中
    /// </summary>
    public bool IsFamilyShareSelected => CurrentModule == NavigationModule.FamilyShare;

    /// <summary>
    /// 回收站是否选中
    /// </summary>
    public bool IsRecycleBinSelected => CurrentModule == NavigationModule.RecycleBin;

    /// <summary>
    /// 我的听单是否选中
    /// </summary>
    public bool IsMyListenSelected => CurrentModule == NavigationModule.MyListen;

    /// <summary>
    /// 我的观看是否选中
    /// </summary>
    public bool IsMyWatchSelected => CurrentModule == NavigationModule.MyWatch;

    /// <summary>
    /// 数据备份是否选中
    /// </summary>
    public bool IsBackupSelected => CurrentModule == NavigationModule.Backup;

    /// <summary>
    /// 证件箱是否选中
    /// </summary>
    public bool IsCredentialsSelected => CurrentModule == NavigationModule.Credentials;

    /// <summary>
    /// 笔记是否选中
    /// </summary>
    public bool IsNotesSelected => CurrentModule == NavigationModule.Notes;

    /// <summary>
    /// 搜索页是否选中
    /// </summary>
    public bool IsSearchSelected => CurrentModule == NavigationModule.Search;

    /// <summary>
    /// 是否显示存储文件工具面板：Backup 和 Credentials 是工作台，不占用主列右侧。
    /// </summary>
    public bool IsStorageFilesPanel =>
        IsStorageModuleActive &&
        !IsBackupSelected &&
        !IsCredentialsSelected &&
        !IsNotesSelected;

    /// <summary>
    /// 主内容区列位置：无活动存储面板时占满主列，存储文件面板时放在右侧。
    /// </summary>
    public int MainContentGridColumn => IsStorageModuleActive ? 2 : 1;

    /// <summary>
    /// 主内容区列跨度：与存储文件面板不同时展示。
    /// </summary>
    public int MainContentGridColumnSpan => IsStorageModuleActive ? 1 : 2;

    #endregion

    /// <summary>
    /// 文件列表
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FileNode> _files = new();

    /// <summary>
    /// 当前排序选项
    /// </summary>
    [ObservableProperty]
    private FileSortOption _currentSortOption = FileSortOption.DateDescending;

    /// <summary>
    /// 当前文件类型筛选
    /// </summary>
    [ObservableProperty]
    private FileTypeFilterExtended _currentFileFilter = FileTypeFilterExtended.All;

    /// <summary>
    /// 日期筛选（按修改日期，含首尾两天；未设置时不筛选）
    /// </summary>
    [ObservableProperty]
    private DateTime? _dateFilterStart;

    /// <summary>
    /// Upper bound of the date filter. ApplyFilterAndSort applies the range only when both bounds
    /// are set, so a single bound filters nothing.
    /// </summary>
    [ObservableProperty]
    private DateTime? _dateFilterEnd;

    /// <summary>
    /// 文件夹是否排在文件前面
    /// </summary>
    [ObservableProperty]
    private bool _isFolderPinnedToTop = true;

    /// <summary>
    /// 当前视图模式（列表/网格）
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGridView))]
    private ViewMode _currentViewMode = ViewMode.List;

    /// <summary>
    /// Computed from CurrentViewMode. The NotifyPropertyChangedFor attribute on that field raises
    /// this property's change along with it.
    /// </summary>
    public bool IsGridView => CurrentViewMode == ViewMode.Grid;

    /// <summary>
    /// 筛选排序后的文件列表（用于显示）
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FileNode> _filteredAndSortedFiles = new();

    /// <summary>
    /// 当前文件夹是否为空
    /// </summary>
    public bool IsEmptyFolder => !IsSearching && !IsLoading && (FilteredAndSortedFiles?.Count ?? 0) == 0;

    /// <summary>
    /// 是否显示文件列表（非搜索/非空文件夹时显示）
    /// </summary>
    public bool IsFileListVisible => !IsSearching && !IsEmptyFolder;

    /// <summary>
    /// 传输任务列表
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TransferTask> _transfers = new();

    /// <summary>
    /// 当前选择的文件
    /// </summary>
    [ObservableProperty]
    private FileNode? _selectedFile;

    /// <summary>
    /// 当前文件夹ID
    /// </summary>
    [ObservableProperty]
    private string _currentFolderId = "0";

    /// <summary>
    /// 当前路径
    /// </summary>
    [ObservableProperty]
    private string _currentPath = "我的文件";

    /// <summary>
    /// 是否正在加载
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// 用户信息
    /// </summary>
    [ObservableProperty]
    private UserInfo? _userInfo;

    /// <summary>
    /// 文件类型摘要统计
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TypeSummaryItem> _typeSummaries = new();

    /// <summary>
    /// 当前导航模块
    /// </summary>
    [ObservableProperty]
    private NavigationModule _currentModule = NavigationModule.StorageHome;

    /// <summary>
    /// 面包屑导航
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BreadcrumbItem> _breadcrumbs = new();

    /// <summary>
    /// 是否可以返回上一级
    /// </summary>
    [ObservableProperty]
    private bool _canGoBack;

    /// <summary>
    /// 导航栈
    /// </summary>
    private readonly Stack<BreadcrumbItem> _navigationStack = new();

    /// <summary>
    /// 保存的全部文件导航状态
    /// </summary>
    private string? _savedAllFilesFolderId;
    /// <summary>
    /// Together with _savedAllFilesFolderId, these hold the All Files position (breadcrumb trail
    /// and back stack) captured when the user leaves All Files for another module. They stay null
    /// until the first such departure.
    /// </summary>
    private List<BreadcrumbItem>? _savedAllFilesBreadcrumbs;
    /// <summary>
    /// A copy of the back stack in the same top-to-bottom order; SaveAllFilesNavigationState shows
    /// how that order is preserved.
    /// </summary>
    private Stack<BreadcrumbItem>? _savedAllFilesNavigationStack;

    /// <summary>
    /// 搜索关键词
    /// </summary>
    [ObservableProperty]
    private string _searchKeyword = string.Empty;

    /// <summary>
    /// 搜索结果
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FileNode> _searchResults = new();

    /// <summary>
    /// 是否处于搜索模式
    /// </summary>
    [ObservableProperty]
    private bool _isSearching;

    /// <summary>
    /// 当前页码（从1开始）
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// 当前偏移量
    /// </summary>
    [ObservableProperty]
    private int _currentOffset = 0;

    /// <summary>
    /// 每页显示数量
    /// </summary>
    private const int PageSize = 115;

    /// <summary>
    /// 总文件数
    /// </summary>
    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// 总页数
    /// </summary>
    public int TotalPages => TotalCount > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;

    /// <summary>
    /// 是否可以上一页
    /// </summary>
    public bool CanGoToPrevPage => CurrentPage > 1;

    /// <summary>
    /// 是否可以下一页
    /// </summary>
    public bool CanGoToNextPage => CurrentPage < TotalPages;

    /// <summary>
    /// 是否有选中的文件
    /// </summary>
    public bool HasSelectedFiles => FilteredAndSortedFiles.Any(f => f.IsSelected);

    /// <summary>
    /// 获取当前选中文件的数量
    /// </summary>
    public int SelectedFilesCount => FilteredAndSortedFiles.Count(f => f.IsSelected);

    /// <summary>
    /// 是否有且仅有一个文件被选中（Info 按钮启用条件）
    /// </summary>
    public bool IsSingleFileSelected => SelectedFilesCount == 1;

    #region 导航模块属性

    /// <summary>
    /// 离线下载管理器
    /// </summary>
    public OfflineDownloadViewModel OfflineDownloadViewModel => _offlineDownloadViewModel;

    /// <summary>
    /// 最近操作管理器
    /// </summary>
    public RecentOperationViewModel RecentOperationViewModel => _recentOperationViewModel;

    /// <summary>
    /// 最近上传管理器
    /// </summary>
    public RecentUploadViewModel RecentUploadViewModel => _recentUploadViewModel;

    /// <summary>
    /// 最近接收管理器
    /// </summary>
    public RecentReceiveViewModel RecentReceiveViewModel => _recentReceiveViewModel;

    /// <summary>
    /// 收藏文件管理器
    /// </summary>
    public StarredFilesViewModel StarredFilesViewModel => _starredFilesViewModel;

    /// <summary>
    /// 标签管理器
    /// </summary>
    public LabelManagerViewModel LabelManagerViewModel => _labelManagerViewModel;

    /// <summary>
    /// 标签下的文件管理器
    /// </summary>
    public LabelFilesViewModel LabelFilesViewModel => _labelFilesViewModel;

    /// <summary>
    /// 标签筛选管理器
    /// </summary>
    public LabelFilterViewModel LabelFilterViewModel => _labelFilterViewModel;

    /// <summary>
    /// 本地下载管理器
    /// </summary>
    public LocalDownloadViewModel LocalDownloadViewModel => _localDownloadViewModel;

    /// <summary>
    /// 分享列表管理器
    /// </summary>
    public ShareListViewModel ShareListViewModel => _shareListViewModel;

    /// <summary>
    /// 接收的分享管理器
    /// </summary>
    public ReceivedShareViewModel ReceivedShareViewModel { get; }

    /// <summary>
    /// 亲属账号共享管理器
    /// </summary>
    public FamilyShareViewModel FamilyShareViewModel => _familyShareViewModel;

    /// <summary>
    /// 回收站管理器
    /// </summary>
    public RecycleBinViewModel RecycleBinViewModel => _recycleBinViewModel;

    /// <summary>
    /// 社交模块管理器
    /// </summary>
    public SocialViewModel SocialViewModel => _socialViewModel;

    /// <summary>
    /// 115聊天模块管理器
    /// </summary>
    public ChatViewModel ChatViewModel => _chatViewModel;

    /// <summary>
    /// 好友与聊天 ViewModel
    /// </summary>
    public FriendsViewModel FriendsViewModel => _friendsViewModel;

    /// <summary>
    /// 吃喝玩乐模块管理器
    /// </summary>
    public LifeViewModel LifeViewModel => _lifeViewModel;

    /// <summary>
    /// 帮助与反馈模块管理器
    /// </summary>
    public HelpViewModel HelpViewModel => _helpViewModel;

    /// <summary>
    /// 传输列表管理器
    /// </summary>
    public TransferViewModel TransferViewModel => _transferViewModel;

    /// <summary>
    /// 设置管理器
    /// </summary>
    public SettingsViewModel SettingsViewModel => _settingsViewModel;

    /// <summary>
    /// 搜索管理器
    /// </summary>
    public SearchViewModel SearchViewModel => _searchViewModel;

    /// <summary>
    /// 我的听单管理器
    /// </summary>
    public MyListenViewModel MyListenViewModel => _myListenViewModel;

    /// <summary>
    /// 我的观看管理器
    /// </summary>
    public MyWatchViewModel MyWatchViewModel => _myWatchViewModel;

    /// <summary>
    /// 数据备份管理器
    /// </summary>
    public BackupViewModel BackupViewModel => _backupViewModel;

    /// <summary>
    /// 证件箱管理器
    /// </summary>
    public CredentialsViewModel CredentialsViewModel => _credentialsViewModel;

    /// <summary>
    /// 笔记管理器
    /// </summary>
    public NotesViewModel NotesViewModel => _notesViewModel;

    #endregion

    /// <summary>
    /// The constructor only stores dependencies, seeds the root breadcrumb and subscribes to
    /// events. Nothing is fetched from the server here; the space figures and the first page of
    /// files are loaded by InitializeAsync.
    /// </summary>
    public MainViewModel(
        IFileService fileService,
        IAuthService authService,
        ITransferService transferService,
        IUploadService uploadService,
        IFileOpenService fileOpenService,
        INotificationService notificationService,
        IDialogService dialogService,
        ILabelService labelService,
        IShareService shareService,
        IHiddenModeService hiddenModeService,
        OfflineDownloadViewModel offlineDownloadViewModel,
        RecentOperationViewModel recentOperationViewModel,
        RecentUploadViewModel recentUploadViewModel,
        RecentReceiveViewModel recentReceiveViewModel,
        StarredFilesViewModel starredFilesViewModel,
        LabelManagerViewModel labelManagerViewModel,
        LabelFilesViewModel labelFilesViewModel,
        LabelFilterViewModel labelFilterViewModel,
        LocalDownloadViewModel localDownloadViewModel,
        ShareListViewModel shareListViewModel,
        FamilyShareViewModel familyShareViewModel,
        RecycleBinViewModel recycleBinViewModel,
        SocialViewModel socialViewModel,
        ChatViewModel chatViewModel,
        FriendsViewModel friendsViewModel,
        LifeViewModel lifeViewModel,
        HelpViewModel helpViewModel,
        TransferViewModel transferViewModel,
        SettingsViewModel settingsViewModel,
        SearchViewModel searchViewModel,
        MyListenViewModel myListenViewModel,
        MyWatchViewModel myWatchViewModel,
        BackupViewModel backupViewModel,
        CredentialsViewModel credentialsViewModel,
        NotesViewModel notesViewModel)
    {
        _fileService = fileService;
        _authService = authService;
        _transferService = transferService;
        _uploadService = uploadService;
        _fileOpenService = fileOpenService;
        _notificationService = notificationService;
        _dialogService = dialogService;
        _labelService = labelService;
        _shareService = shareService;
        _hiddenModeService = hiddenModeService;
        _offlineDownloadViewModel = offlineDownloadViewModel;
        _recentOperationViewModel = recentOperationViewModel;
        _recentUploadViewModel = recentUploadViewModel;
        _recentReceiveViewModel = recentReceiveViewModel;
        _starredFilesViewModel = starredFilesViewModel;
        _labelManagerViewModel = labelManagerViewModel;
        _labelFilesViewModel = labelFilesViewModel;
        _labelFilterViewModel = labelFilterViewModel;
        _localDownloadViewModel = localDownloadViewModel;
        _shareListViewModel = shareListViewModel;
        // The received-share view model is built here from the share service, unlike the other
        // module view models, which are injected.
        ReceivedShareViewModel = new ReceivedShareViewModel(shareService);
        _familyShareViewModel = familyShareViewModel;
        _recycleBinViewModel = recycleBinViewModel;
        _socialViewModel = socialViewModel;
        _chatViewModel = chatViewModel;
        _friendsViewModel = friendsViewModel;
        _lifeViewModel = lifeViewModel;
        _helpViewModel = helpViewModel;
        _transferViewModel = transferViewModel;
        _settingsViewModel = settingsViewModel;
        _searchViewModel = searchViewModel;
        _myListenViewModel = myListenViewModel;
        _myWatchViewModel = myWatchViewModel;
        _backupViewModel = backupViewModel;
        _credentialsViewModel = credentialsViewModel;
        _notesViewModel = notesViewModel;

        // 从AuthService获取当前用户信息（登录时已设置）
        UserInfo = _authService.GetCurrentUser();

        // 初始化面包屑
        Breadcrumbs.Add(new BreadcrumbItem("0", "我的文件"));

        // 订阅传输服务事件
        _transferService.TaskAdded += OnTransferTaskAdded;
        _transferService.TaskUpdated += OnTransferTaskUpdated;

        // 订阅文件夹导航事件
        _fileOpenService.FolderNavigationRequested += OnFolderNavigationRequested;

        // 订阅标签导航事件
        _labelManagerViewModel.LabelFilesRequested += OnLabelFilesRequested;
        // A label picked in the filter bar only reloads the label-files list while the Labels or
        // LabelFiles module is current; see OnLabelFilterSelected.
        _labelFilterViewModel.LabelSelected += OnLabelFilterSelected;

        // 订阅共享文件夹导航事件
        _familyShareViewModel.SharedFolderNavigationRequested += OnSharedFolderNavigationRequested;

        // 订阅搜索页退出事件
        _searchViewModel.ExitSearchRequested += OnExitSearchRequested;
    }

    /// <summary>
    /// 处理退出搜索页请求
    /// </summary>
    private async void OnExitSearchRequested(object? sender, EventArgs e)
    {
        // Exiting the search page goes through full module navigation. Any All Files snapshot,
        // taken when Search was entered from All Files, is therefore restored and reloaded.
        await NavigateToModuleAsync(NavigationModule.AllFiles);
    }

    /// <summary>
    /// 处理标签筛选选择事件
    /// </summary>
    private async void OnLabelFilterSelected(object? sender, Talrovik.Models.Label label)
    {
        // IsLabelsSelected is true for both Labels and LabelFiles, so a pick made while any other
        // module is open is ignored. The entry that has no id is skipped as well.
        if (IsLabelsSelected && label != null && !string.IsNullOrEmpty(label.Id))
        {
            // A label with no colour is shown with the fallback grey.
            await _labelFilesViewModel.LoadLabelFilesAsync(label.Id, label.Name, label.Color ?? "#999999");
        }
    }

    /// <summary>
    /// 为选中的文件设置标签
    /// </summary>
    [RelayCommand]
    private async Task SetLabelOnSelectedFilesAsync(Talrovik.Models.Label? label)
    {
        // Checked items take priority. With none checked, SelectedFile on its own is the target,
        // so a highlighted row with no check mark can still be labelled.
        var selectedFiles = FilteredAndSortedFiles.Where(f => f.IsSelected).ToList();
        if (selectedFiles.Count == 0 && SelectedFile != null)
        {
            selectedFiles.Add(SelectedFile);
        }
        // The label bar's list starts with its "全部" entry, which has no id and is no label.
        if (label == null || string.IsNullOrEmpty(label.Id))
        {
            return;
        }
        // This is reached only with a real label. The warning covers the case where neither a
        // check mark nor SelectedFile supplies a file.
        if (selectedFiles.Count == 0)
        {
            _notificationService.ShowWarning("请先选择要操作的文件", 3.0);
            return;
        }
        // All ids go out in one request as a comma-joined string, for example "a1,b2,c3", with the
        // label id as the second argument.
        var response = await _fileService.SetFileLabelsAsync(string.Join(",", selectedFiles.Select(f => f.FileId)), label.Id);
        if (response.Success)
        {
            _notificationService.ShowSuccess($"已为 {selectedFiles.Count} 个文件设置标签：{label.Name}", 3.0);
        }
        else
        {
            _notificationService.ShowError($"设置标签失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
        }
    }

    /// <summary>
    /// 初始化
    /// </summary>
    public async Task InitializeAsync()
    {
        // 登录后创建该用户的 TransferService 实例
        var currentUser = _authService.GetCurrentUser();
        // Without a signed-in user id, the transfer service keeps whatever user it had and the
        // transfer view model is not reloaded.
        if (currentUser != null && !string.IsNullOrEmpty(currentUser.UserId))
        {
            // SwitchUser must run before ReloadTasks, because ReloadTasks rebinds the transfer
            // view model to the tasks of the user just switched to.
            _transferService.SwitchUser(currentUser.UserId);
            // 通知 TransferViewModel 重新绑定该用户的传输服务事件
            _transferViewModel.ReloadTasks();
        }

        // 同步各模块 CookieJar（确保在 TransferService 更新 CookieContainer 后执行，消除竞态条件）
        _lifeViewModel.RefreshCookies();
        _socialViewModel.RefreshCookies();

        await _settingsViewModel.InitializeAsync();
        // CurrentModule is set directly rather than through NavigateToModuleAsync, so no All Files
        // state is saved or restored at startup.
        CurrentModule = NavigationModule.AllFiles;
        // 默认加载"全部文件"
        ResetNavigationState(NavigationModule.AllFiles);
        await _labelFilterViewModel.InitializeAsync();
        // Space figures load before the first page of files. The two calls are awaited in turn, so
        // a slow space request delays the listing.
        await LoadSpaceInfoAsync();
        await LoadFilesAsync();
    }

    /// <summary>
    /// 加载空间信息
    /// </summary>
    private async Task LoadSpaceInfoAsync()
    {
        // Every failure is swallowed. A failed or thrown space request leaves UserInfo and
        // TypeSummaries as they were.
        try
        {
            var response = await _fileService.GetSpaceInfoAsync(true);
            if (response.Success && response.Data != null)
            {
                // 更新空间信息
                long totalSpace = 0;
                // totalSpace stays 0 when the response has no SpaceInfo or no AllTotal, and that 0
                // is the total each TypeSummaryItem then receives.
                if (response.Data.SpaceInfo != null)
                {
                    // 确保UserInfo已初始化（从AuthService获取登录时验证过的信息）
                    if (UserInfo == null)
                    {
                        UserInfo = _authService.GetCurrentUser();
                    }

                    // 如果AuthService也为空，则从API获取
                    if (UserInfo == null)
                    {
                        var userInfoResponse = await _authService.GetUserInfoAsync();
                        if (userInfoResponse.Success && userInfoResponse.Data != null)
                        {
                            UserInfo = userInfoResponse.Data;
                        }
                        else
                        {
                            // With no user from either source, the method returns at once, so the
                            // type summaries below are not refreshed either.
                            return;
                        }
                    }

                    // 从API获取空间信息并更新
                    if (response.Data.SpaceInfo.AllUse != null)
                    {
                        // UserInfo is changed in place, which its own property setter never sees;
                        // this is why the notifications below are raised explicitly.
                        UserInfo.UsedSpace = response.Data.SpaceInfo.AllUse.Size;
                    }
                    if (response.Data.SpaceInfo.AllTotal != null)
                    {
                        UserInfo.TotalSpace = response.Data.SpaceInfo.AllTotal.Size;
                        totalSpace = response.Data.SpaceInfo.AllTotal.Size;
                    }

                    // The notifications are raised through the UI dispatcher so that bindings
                    // update on the UI thread. For example, StorageUsagePercent then reads
                    // 536870912 used bytes of 1073741824 as 50.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        OnPropertyChanged(nameof(UserInfo));
                        OnPropertyChanged(nameof(UsedSpace));
                        OnPropertyChanged(nameof(TotalSpace));
                        OnPropertyChanged(nameof(SpaceUsageText));
                        OnPropertyChanged(nameof(StorageUsagePercent));
                    });
                }

                // 更新类型摘要统计
                if (response.Data.CountSpaceNums?.TypeSummary != null)
                {
                    // The summary is copied into a dictionary before the UI-thread callback, which
                    // then rebuilds TypeSummaries from that copy.
                    var typeSummaryDict = response.Data.CountSpaceNums.TypeSummary.ToDictionary();
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        TypeSummaries.Clear();
                        foreach (var kvp in typeSummaryDict)
                        {
                            // Types holding zero bytes are left out, so only types that actually
                            // use space appear.
                            if (kvp.Value.Size > 0)
                            {
                                var item = TypeSummaryItem.FromTypeSummary(kvp.Key, kvp.Value, totalSpace);
                                TypeSummaries.Add(item);
                            }
                        }
                        OnPropertyChanged(nameof(TypeSummaries));
                    });
                }
            }
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    /// <summary>
    /// 加载文件列表
    /// </summary>
    [RelayCommand]
    private async Task LoadFilesAsync()
    {
        // IsLoading is reset in finally, so a failed request still hides the loading state. On
        // failure the list is emptied, since it may be another folder's, and the error shown.
        IsLoading = true;
        void LoadFailed(string? error)
        {
            Files.Clear();
            ApplyFilterAndSort();
            _notificationService.ShowError($"加载文件列表失败：{error ?? "未知错误"}", 3.0);
        }

        try
        {
            // 转换排序选项为API参数
            var (apiOrder, apiAsc) = ConvertSortOptionToApiParams(CurrentSortOption);

            // 转换文件类型筛选为API参数
            var apiFileType = ConvertFilterTypeToApiParam(CurrentFileFilter);

            // 调用API加载文件
            var response = await _fileService.GetFileListAsync(
                folderId: CurrentFolderId,
                offset: CurrentOffset,
                limit: PageSize,
                order: apiOrder,
                asc: apiAsc,
                fileType: apiFileType);

            // The request asks for one page: starting at CurrentOffset, at most PageSize items,
            // ordered and typed by the server. Date filtering and the Other type are applied
            // locally afterwards in ApplyFilterAndSort.
            if (response.Success && response.Data != null)
            {
                // 更新文件列表
                Files.Clear();
                // Hidden files stay out while hidden mode is set up and locked.
                var hideHidden = await _hiddenModeService.IsEnabledAsync() && !await _hiddenModeService.IsUnlockedAsync();
                foreach (var file in response.Data.Files)
                {
                    // Every file gets its own hidden-mode lookup, awaited one after another, and
                    // its IsHidden is set whether or not it is shown. While hideHidden is false,
                    // hidden files stay in the list with IsHidden set.
                    file.IsHidden = await _hiddenModeService.IsFileHiddenAsync(file.FileId);
                    if (!(hideHidden && file.IsHidden))
                    {
                        Files.Add(file);
                    }
                }

                // 更新总文件数
                TotalCount = response.Data.TotalCount;

                // 触发分页相关属性更新
                OnPropertyChanged(nameof(TotalPages));
                // TotalPages rounds up against PageSize: a count of 230 gives 2 pages, 231 gives
                // 3, and 0 still gives 1. CanGoToNextPage is therefore false for an empty folder.
                OnPropertyChanged(nameof(CanGoToPrevPage));
                OnPropertyChanged(nameof(CanGoToNextPage));

                // 更新筛选排序后的列表
                ApplyFilterAndSort();
            }
            else
            {
                LoadFailed(response.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            LoadFailed(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 将本地排序选项转换为API参数
    /// </summary>
    private (string order, bool asc) ConvertSortOptionToApiParams(FileSortOption sortOption)
    {
        // Each option maps to a server field and a direction. Any unlisted value falls back to
        // newest-modified-first, the same as DateDescending.
        return sortOption switch
        {
            FileSortOption.NameAscending => ("file_name", true),
            FileSortOption.NameDescending => ("file_name", false),
            FileSortOption.SizeAscending => ("file_size", true),
            FileSortOption.SizeDescending => ("file_size", false),
            FileSortOption.DateAscending => ("user_utime", true),
            FileSortOption.DateDescending => ("user_utime", false),
            _ => ("user_utime", false)
        };
    }

    /// <summary>
    /// 将本地文件类型筛选转换为API参数
    /// </summary>
    private int? ConvertFilterTypeToApiParam(FileTypeFilterExtended filterType)
    {
        // The filter maps to the server's numeric type codes. All and Other both send null;
        // Other is narrowed locally by ApplyFilterAndSort.
        return filterType switch
        {
            FileTypeFilterExtended.All => null,
            FileTypeFilterExtended.Document => 1,
            FileTypeFilterExtended.Image => 2,
            FileTypeFilterExtended.Audio => 3,
            FileTypeFilterExtended.Video => 4,
            FileTypeFilterExtended.Archive => 5,
            FileTypeFilterExtended.Apps => 6,
            FileTypeFilterExtended.Books => 7,
            FileTypeFilterExtended.Other => null,
            _ => null
        };
    }

    /// <summary>
    /// 上一页
    /// </summary>
    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        // On the first page nothing happens; CurrentPage only moves when a neighbouring page
        // exists.
        if (CurrentPage > 1)
        {
            // Selections are cleared first, so checked items from the page being left do not count
            // toward the selection totals after the switch.
            ClearAllSelections();
            CurrentPage--;
            // The offset is derived from the page number; for example, page 3 starts at (3 - 1) *
            // 115 = 230.
            CurrentOffset = (CurrentPage - 1) * PageSize;
            await LoadFilesAsync();
        }
    }

    /// <summary>
    /// 下一页
    /// </summary>
    [RelayCommand]
    private async Task NextPageAsync()
    {
        // TotalPages comes from the last loaded TotalCount, so this bound is only as fresh as the
        // previous LoadFilesAsync.
        if (CurrentPage < TotalPages)
        {
            ClearAllSelections();
            CurrentPage++;
            CurrentOffset = (CurrentPage - 1) * PageSize;
            await LoadFilesAsync();
        }
    }

    /// <summary>
    /// 全选/取消全选
    /// </summary>
    [RelayCommand]
    private void ToggleSelectAll()
    {
        var files = FilteredAndSortedFiles;
        // If every shown item is already checked, the toggle unchecks them all; otherwise it
        // checks them all. An empty list counts as not all selected, and the loop then does
        // nothing.
        var allSelected = files.Any() && files.All(f => f.IsSelected);
        // The flag is reset in finally, so an exception thrown from a property-change handler
        // cannot leave OnSelectedFileChanged stuck in batch mode.
        _isBatchSelecting = true;
        try
        {
            foreach (var file in files)
            {
                file.IsSelected = !allSelected;
            }
        }
        finally
        {
            _isBatchSelecting = false;
        }

        OnPropertyChanged(nameof(HasSelectedFiles));
        OnPropertyChanged(nameof(SelectedFilesCount));
        OnPropertyChanged(nameof(IsSingleFileSelected));
    }

    /// <summary>
    /// 清除所有选择（用于翻页时）
    /// </summary>
    private void ClearAllSelections()
    {
        // Both collections are walked because an item can be in Files without being in the
        // filtered list, for example when a date filter or the Other type leaves it out.
        foreach (var file in Files)
        {
            file.IsSelected = false;
        }
        // 同时清除筛选后的列表选择状态
        foreach (var file in FilteredAndSortedFiles)
        {
            file.IsSelected = false;
        }
        OnPropertyChanged(nameof(HasSelectedFiles));
        OnPropertyChanged(nameof(SelectedFilesCount));
        OnPropertyChanged(nameof(IsSingleFileSelected));
    }

    /// <summary>
    /// 打开筛选面板
    /// </summary>
    [RelayCommand]
    private async Task OpenFilterPanelAsync()
    {
        try
        {
            // The dialog edits a copy of the current settings, and nothing here changes unless the
            // user confirms. HasDateFilter starts on only when both bounds are set. The
            // hidden-mode switch starts from whether hidden files are currently unlocked, not from
            // whether the mode has been set up.
            var viewModel = new FilterPanelDialogViewModel
            {
                SelectedSortOption = CurrentSortOption,
                SelectedFileFilter = CurrentFileFilter,
                StartDate = DateFilterStart,
                EndDate = DateFilterEnd,
                HasDateFilter = DateFilterStart.HasValue && DateFilterEnd.HasValue,
                CurrentViewMode = CurrentViewMode,
                IsFolderPinnedToTop = IsFolderPinnedToTop,
                IsHiddenModeEnabled = await _hiddenModeService.IsUnlockedAsync()
            };

            var dialog = new FilterPanelDialog(viewModel);
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as Window;
            // ShowDialog is awaited, so the confirmed values are read only after the dialog has
            // closed.
            await dialog.ShowDialog(mainWindow!);

            if (viewModel.IsConfirmed)
            {
                CurrentSortOption = viewModel.SelectedSortOption;
                CurrentFileFilter = viewModel.SelectedFileFilter;
                // With the date switch off, both bounds become null, which turns date filtering
                // off in ApplyFilterAndSort.
                DateFilterStart = viewModel.HasDateFilter ? viewModel.StartDate : null;
                DateFilterEnd = viewModel.HasDateFilter ? viewModel.EndDate : null;
                CurrentViewMode = viewModel.CurrentViewMode;
                IsFolderPinnedToTop = viewModel.IsFolderPinnedToTop;
                // Hidden mode is switched before the reload, so the new listing already includes
                // or drops hidden files.
                await SwitchHiddenModeAsync(viewModel.IsHiddenModeEnabled);

                // 重置到第一页
                CurrentPage = 1;
                // Any change of filter restarts at the first page. The folder id does not change
                // here, so OnCurrentFolderIdChanged does not fire and the reset is done by hand.
                CurrentOffset = 0;

                // 重新加载文件列表
                await LoadFilesAsync();

                _notificationService.ShowSuccess("筛选设置已应用", 3.0);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"打开筛选面板失败: {ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 应用筛选和排序
    /// </summary>
    private void ApplyFilterAndSort()
    {
        // Any exception while filtering or sorting is swallowed. The sort is lazy and runs during
        // the loop after Clear, so a failure there leaves the filtered list empty or partly
        // filled.
        try
        {
            // Every sort option first orders pinned items ahead of the rest and, while folders are
            // pinned to the top, directories (key 0) ahead of files (key 1), then applies the
            // chosen key within each group. Unknown options fall back to newest modified first,
            // matching the default sort. A date filter keeps the items modified from its first
            // day through its last; the Other type keeps the files of no other listed type.
            var grouped = Files
                .Where(f => DateFilterStart == null || DateFilterEnd == null
                            || (f.ModifyTime.Date >= DateFilterStart.Value.Date && f.ModifyTime.Date <= DateFilterEnd.Value.Date))
                .Where(f => CurrentFileFilter != FileTypeFilterExtended.Other
                            || !(f.IsDirectory || f.IsVideo || f.IsAudio || f.IsImage || f.IsDocument || f.IsArchive))
                .OrderByDescending(f => f.IsPinned)
                .ThenBy(f => IsFolderPinnedToTop && !f.IsDirectory ? 1 : 0);
            // Example with folders pinned to the top and a name sort: a pinned file comes before
            // an unpinned folder, unpinned folders come before unpinned files, and names order
            // items only within each of those groups.
            IOrderedEnumerable<FileNode> sorted = CurrentSortOption switch
            {
                FileSortOption.NameAscending => grouped.ThenBy(f => f.FileName),
                FileSortOption.NameDescending => grouped.ThenByDescending(f => f.FileName),
                FileSortOption.SizeAscending => grouped.ThenBy(f => f.FileSize),
                FileSortOption.SizeDescending => grouped.ThenByDescending(f => f.FileSize),
                FileSortOption.DateAscending => grouped.ThenBy(f => f.ModifyTime),
                FileSortOption.DateDescending => grouped.ThenByDescending(f => f.ModifyTime),
                _ => grouped.ThenByDescending(f => f.ModifyTime)
            };

            // 取消订阅旧项的 PropertyChanged
            foreach (var oldFile in FilteredAndSortedFiles)
            {
                // Handlers are detached before the clear because the same FileNode objects are
                // usually added back. Without this, each rebuild would add one more handler, and
                // the selection notifications would fire once per past rebuild.
                oldFile.PropertyChanged -= OnFileNodePropertyChanged;
            }

            FilteredAndSortedFiles.Clear();

            foreach (var file in sorted)
            {
                FilteredAndSortedFiles.Add(file);
                // 订阅 PropertyChanged 来监听 IsSelected 变化
                file.PropertyChanged += OnFileNodePropertyChanged;
            }

            // IsEmptyFolder reads the filtered count, so it is refreshed after every rebuild. A
            // filter that hides every item shows the empty-folder state even though Files is not
            // empty.
            OnPropertyChanged(nameof(IsEmptyFolder));
            OnPropertyChanged(nameof(IsFileListVisible));
        }
        catch (Exception)
        {
            // 排序异常时保持当前状态
        }
    }

    private void OnFileNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected matters here; other changes such as IsStarred pass without raising the
        // counters.
        if (e.PropertyName == nameof(FileNode.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedFilesCount));
            OnPropertyChanged(nameof(HasSelectedFiles));
            OnPropertyChanged(nameof(IsSingleFileSelected));
        }
    }

    /// <summary>
    /// 选中文件变化时同步各项的选择状态
    /// </summary>
    partial void OnSelectedFileChanged(FileNode? oldValue, FileNode? newValue)
    {
        // During ToggleSelectAll, the method leaves every item's check state untouched and only
        // refreshes the counters.
        if (_isBatchSelecting)
        {
            OnPropertyChanged(nameof(HasSelectedFiles));
            OnPropertyChanged(nameof(SelectedFilesCount));
            OnPropertyChanged(nameof(IsSingleFileSelected));
            return;
        }

        // The previous SelectedFile is unchecked even if it is no longer in the filtered list.
        if (oldValue != null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue != null)
        {
            // Selecting one file makes it the only checked item in the filtered list. Setting
            // SelectedFile to null only unchecks the previous file and leaves other checks as they
            // are.
            foreach (var file in FilteredAndSortedFiles)
            {
                if (!ReferenceEquals(file, newValue))
                {
                    file.IsSelected = false;
                }
            }
            newValue.IsSelected = true;
        }

        OnPropertyChanged(nameof(HasSelectedFiles));
        OnPropertyChanged(nameof(SelectedFilesCount));
        OnPropertyChanged(nameof(IsSingleFileSelected));
    }

    /// <summary>
    /// Another folder starts at its first page.
    /// </summary>
    partial void OnCurrentFolderIdChanged(string value)
    {
        // The generated setter calls this only when the id actually changes, so assigning the same
        // folder id again keeps the current page and offset.
        CurrentPage = 1;
        CurrentOffset = 0;
    }

    partial void OnIsLoadingChanged(bool value)
    {
        // IsEmptyFolder and IsFileListVisible both read IsLoading, so they are re-evaluated
        // whenever loading starts or ends.
        OnPropertyChanged(nameof(IsEmptyFolder));
        OnPropertyChanged(nameof(IsFileListVisible));
    }

    partial void OnUserInfoChanged(UserInfo? value)
    {
        // A new or cleared UserInfo changes every space figure. For example, StorageUsagePercent
        // gives 50 for 536870912 used of 1073741824, and 0 when TotalSpace is 0 or no user is set.
        OnPropertyChanged(nameof(SpaceUsageText));
        OnPropertyChanged(nameof(UsedSpace));
        OnPropertyChanged(nameof(TotalSpace));
        OnPropertyChanged(nameof(StorageUsagePercent));
    }

    partial void OnCurrentModuleChanged(NavigationModule value)
    {
        // Every sidebar and layout flag is a computed property of CurrentModule, so each one is
        // raised here by hand. A new flag that reads CurrentModule needs its own line here.
        OnPropertyChanged(nameof(IsStorageModuleActive));
        OnPropertyChanged(nameof(IsStorageSelected));
        OnPropertyChanged(nameof(IsSocialSelected));
        OnPropertyChanged(nameof(IsChatSelected));
        OnPropertyChanged(nameof(IsLifeSelected));
        OnPropertyChanged(nameof(IsHelpSelected));
        OnPropertyChanged(nameof(IsTransferSelected));
        OnPropertyChanged(nameof(IsAllFilesSelected));
        OnPropertyChanged(nameof(IsCloudDownloadSelected));
        OnPropertyChanged(nameof(IsRecentUploadSelected));
        OnPropertyChanged(nameof(IsRecentReceiveSelected));
        OnPropertyChanged(nameof(IsRecentOperationSelected));
        OnPropertyChanged(nameof(IsStarredFilesSelected));
        OnPropertyChanged(nameof(IsLabelsSelected));
        OnPropertyChanged(nameof(IsLocalDownloadSelected));
        OnPropertyChanged(nameof(IsShareListSelected));
        OnPropertyChanged(nameof(IsReceivedShareSelected));
        OnPropertyChanged(nameof(IsFamilyShareSelected));
        OnPropertyChanged(nameof(IsRecycleBinSelected));
        OnPropertyChanged(nameof(IsMyListenSelected));
        OnPropertyChanged(nameof(IsMyWatchSelected));
        OnPropertyChanged(nameof(IsBackupSelected));
        OnPropertyChanged(nameof(IsCredentialsSelected));
        OnPropertyChanged(nameof(IsNotesSelected));
        OnPropertyChanged(nameof(IsSearchSelected));
        // The storage files panel shows for every storage module except Backup, Credentials and
        // Notes.
        OnPropertyChanged(nameof(IsStorageFilesPanel));
        // While a storage module is active, the main content sits in column 2 with span 1 beside
        // the storage panel; otherwise it starts at column 1 and spans 2.
        OnPropertyChanged(nameof(MainContentGridColumn));
        OnPropertyChanged(nameof(MainContentGridColumnSpan));
    }

    partial void OnIsSearchingChanged(bool value)
    {
        // Search mode hides both the file list and the empty-folder state.
        OnPropertyChanged(nameof(IsEmptyFolder));
        OnPropertyChanged(nameof(IsFileListVisible));
    }

    /// <summary>
    /// 检查是否为音频文件
    /// </summary>
    private bool IsAudioFile(string fileName)
    {
        // Matching is by string suffix, ignoring case, so the check works on a full name and on a
        // bare extension such as ".MP3" alike.
        return fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".flac", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".aac", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查是否为视频文件
    /// </summary>
    private bool IsVideoFile(string fileName)
    {
        return fileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查是否为图片文件
    /// </summary>
    private bool IsImageFile(string fileName)
    {
        return fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查是否为文档文件
    /// </summary>
    private bool IsDocumentFile(string fileName)
    {
        // ".pdf" is also listed by IsBookFile. OpenExternalFileAsync tests documents and never
        // books, so a PDF opens through the document branch.
        return fileName.EndsWith(".doc", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".ppt", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查是否为压缩包文件
    /// </summary>
    private bool IsArchiveFile(string fileName)
    {
        return fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查是否为电子书文件
    /// </summary>
    private bool IsBookFile(string fileName)
    {
        return fileName.EndsWith(".epub", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".mobi", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".azw3", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查是否为应用程序文件
    /// </summary>
    private bool IsAppFile(string fileName)
    {
        // ".app" is matched as a plain suffix, so any name ending in those four characters counts.
        return fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".app", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 上传文件夹 - 选择文件夹并开始上传
    /// </summary>
    [RelayCommand]
    private async Task UploadFolderAsync()
    {
        try
        {
            // 打开文件夹选择器（支持多选）
            var storageProvider = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;

            if (storageProvider == null)
            {
                await _dialogService.ShowErrorAsync("错误", "无法访问文件夹选择器");
                return;
            }

            // Several folders may be picked, and each becomes its own folder upload task into
            // CurrentFolderId.
            var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "选择要上传的文件夹",
                AllowMultiple = true // 支持多选
            });

            if (result == null || result.Count == 0)
            {
                return;
            }

            // 对每个选中的文件夹添加上传任务
            foreach (var storageFolder in result)
            {
                // LocalPath gives a platform path. A folder reported as ".../Photos/" gets the
                // name "Photos" once the trailing separator is trimmed below.
                var folderPath = storageFolder.Path.LocalPath;
                // The picker's folder path can end in a separator, which GetFileName would answer with "".
                var folderName = System.IO.Path.GetFileName(folderPath.TrimEnd('/', '\\'));

                // 添加上传任务
                await _transferService.AddFolderUploadTaskAsync(folderPath, CurrentFolderId);

                // The folder name is used only for the notification; the task itself receives the
                // full local path.
                _notificationService.ShowInfo($"开始上传文件夹: {folderName}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("上传失败", $"无法开始上传文件夹：{ex.Message}");
        }
    }

    /// <summary>
    /// 打开文件/文件夹命令
    /// </summary>
    [RelayCommand]
    private async Task OpenFileAsync(FileNode? file)
    {
        if (file == null) return;

        // The current module is passed along with the file to the open service.
        await _fileOpenService.OpenFileAsync(file, CurrentModule);
    }

    /// <summary>
    /// 打开文件夹命令（单击进入）
    /// </summary>
    [RelayCommand]
    private async Task OpenFolderAsync(FileNode? folder)
    {
        // Null and non-directory items are ignored; only a directory changes the current folder.
        if (folder == null || !folder.IsDirectory)
            return;

        // 保存当前路径到导航栈
        var currentBreadcrumb = Breadcrumbs.LastOrDefault();
        if (currentBreadcrumb != null)
        {
            // The folder being left is pushed with its own id and the name of the last crumb. For
            // example, after opening root, then A, then B, the stack holds root and A while the
            // crumbs read root, A, B.
            _navigationStack.Push(new BreadcrumbItem(CurrentFolderId, currentBreadcrumb.FolderName));
        }

        // 进入新文件夹
        CurrentFolderId = folder.FileId;
        Breadcrumbs.Add(new BreadcrumbItem(folder.FileId, folder.FileName));
        UpdateCurrentPath();

        // 更新后退按钮状态
        CanGoBack = _navigationStack.Count > 0;

        // 加载该文件夹下的文件
        await LoadFilesAsync();
    }

    /// <summary>
    /// 处理文件夹导航请求（来自全部文件等页面）
    /// </summary>
    private async void OnFolderNavigationRequested(object? sender, FileNode folder)
    {
        // 如果当前不在"全部文件"模块，先切换过去
        if (CurrentModule != NavigationModule.AllFiles)
        {
            // The module is switched by setting CurrentModule directly, which skips the save and
            // restore in NavigateToModuleAsync. The folder is then opened on top of the current
            // breadcrumb trail.
            CurrentModule = NavigationModule.AllFiles;
        }

        await OpenFolderAsync(folder);
    }

    private async void OnLabelFilesRequested(object? sender, (string LabelId, string LabelName, string LabelColor) e)
    {
        // Requests from the label manager take the same path as a direct call to
        // NavigateToLabelFilesAsync.
        await NavigateToLabelFilesAsync(e.LabelId, e.LabelName, e.LabelColor);
    }

    private async void OnSharedFolderNavigationRequested(object? sender, FileNode fileNode)
    {
        // 如果当前不在"全部文件"模块，先切换过去
        if (CurrentModule != NavigationModule.AllFiles)
        {
            CurrentModule = NavigationModule.AllFiles;
        }

        // A shared folder is entered like any other folder, while a shared file is handed to the
        // open service.
        if (fileNode.IsDirectory)
        {
            await OpenFolderAsync(fileNode);
        }
        else
        {
            await OpenFileAsync(fileNode);
        }
    }

    /// <summary>
    /// 返回上一级命令
    /// </summary>
    [RelayCommand]
    private async Task GoBackAsync()
    {
        // With an empty stack there is no level to return to, and nothing changes.
        if (_navigationStack.Count == 0)
            return;

        // 从导航栈弹出上一级
        var previousLevel = _navigationStack.Pop();

        // 移除当前面包屑
        if (Breadcrumbs.Count > 1)
        {
            // The root crumb is kept: a crumb is removed only while more than one is present.
            Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
        }

        // 切换到上一级文件夹
        CurrentFolderId = previousLevel.FolderId;
        UpdateCurrentPath();

        // 更新后退按钮状态
        CanGoBack = _navigationStack.Count > 0;

        // 加载该文件夹下的文件
        await LoadFilesAsync();
    }

    /// <summary>
    /// 导航到面包屑项命令
    /// </summary>
    [RelayCommand]
    private async Task NavigateToBreadcrumbAsync(BreadcrumbItem? item)
    {
        if (item == null)
            return;

        // 找到该项在面包屑中的位置
        var index = Breadcrumbs.IndexOf(item);
        // An item that is not in the current trail is ignored.
        if (index < 0)
            return;

        // 移除该项之后的所有面包屑
        while (Breadcrumbs.Count > index + 1)
        {
            // Each removed crumb pops one stack entry. For example, with crumbs root, A, B, C and
            // stack root, A, B, a click on A removes C and B and leaves only root on the stack, so
            // CanGoBack stays true.
            Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);

            // 同步弹出导航栈
            if (_navigationStack.Count > 0)
            {
                _navigationStack.Pop();
            }
        }

        // 切换到目标文件夹
        CurrentFolderId = item.FolderId;
        UpdateCurrentPath();

        // 更新后退按钮状态
        CanGoBack = _navigationStack.Count > 0;

        // 加载该文件夹下的文件
        await LoadFilesAsync();
    }

    /// <summary>
    /// 更新当前路径显示
    /// </summary>
    private void UpdateCurrentPath()
    {
        // For example, crumbs 我的文件, A, B give "我的文件 > A > B"; with no crumbs the path is empty.
        CurrentPath = string.Join(" > ", Breadcrumbs.Select(b => b.FolderName));
    }

    /// <summary>
    /// 重置导航状态
    /// </summary>
    private void ResetNavigationState(NavigationModule module)
    {
        // 清空导航栈
        _navigationStack.Clear();

        // 清空并重建面包屑
        Breadcrumbs.Clear();
        CanGoBack = false;

        // All Files and a few list modules get a single crumb naming the page. Every other module
        // is left with no crumbs, so CurrentPath becomes empty.
        switch (module)
        {
            case NavigationModule.AllFiles:
                CurrentFolderId = "0";
                Breadcrumbs.Add(new BreadcrumbItem("0", "我的文件"));
                break;
            case NavigationModule.RecentReceive:
                // RecentReceive is the one case that points at a fixed folder id instead of the
                // root.
                CurrentFolderId = "1853739798198124072";
                Breadcrumbs.Add(new BreadcrumbItem("1853739798198124072", "最近接收"));
                break;
            case NavigationModule.RecentUpload:
                CurrentFolderId = "0";
                Breadcrumbs.Add(new BreadcrumbItem("0", "最近上传"));
                break;
            case NavigationModule.RecentOperation:
                CurrentFolderId = "0";
                Breadcrumbs.Add(new BreadcrumbItem("0", "最近操作"));
                break;
            case NavigationModule.StarredFiles:
                CurrentFolderId = "0";
                Breadcrumbs.Add(new BreadcrumbItem("0", "收藏"));
                break;
            case NavigationModule.RecycleBin:
                CurrentFolderId = "0";
                Breadcrumbs.Add(new BreadcrumbItem("0", "回收站"));
                break;
            default:
                CurrentFolderId = "0";
                break;
        }

        UpdateCurrentPath();
    }

    /// <summary>
    /// 刷新命令
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadFilesAsync();
    }

    /// <summary>
    /// 下载文件命令
    /// </summary>
    [RelayCommand]
    private async Task DownloadFileAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            // Folders always go through the folder picker in DownloadFolderAsync; only plain files
            // use the default download directory.
            if (file.IsDirectory)
            {
                // 文件夹下载 - 选择目标目录后递归下载
                await DownloadFolderAsync(file);
            }
            else
            {
                // 单文件下载（不需要弹窗选择位置）
                var targetPath = !string.IsNullOrEmpty(_settingsViewModel.DownloadDirectory)
                    ? _settingsViewModel.DownloadDirectory
                    : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

                // CreateDirectory does nothing when the directory already exists.
                System.IO.Directory.CreateDirectory(targetPath);

                var filePath = System.IO.Path.Combine(targetPath, file.FileName);
                var counter = 1;
                var nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(file.FileName);
                var extension = System.IO.Path.GetExtension(file.FileName);

                // Name clashes get a counter: if "report.pdf" exists, the file becomes "report
                // (1).pdf", then "report (2).pdf", and so on until a name is free on disk.
                while (System.IO.File.Exists(filePath))
                {
                    filePath = System.IO.Path.Combine(targetPath, $"{nameWithoutExt} ({counter}){extension}");
                    counter++;
                }

                // AddDownloadTask is not awaited; the task is queued and the notification follows
                // at once.
                _transferService.AddDownloadTask(file, filePath);
                _notificationService.ShowInfo($"开始下载: {file.FileName}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("下载失败", $"无法开始下载：{ex.Message}");
        }
    }

    /// <summary>
    /// 下载文件夹命令（选择位置并递归下载文件夹及其内容）
    /// </summary>
    [RelayCommand]
    private async Task DownloadFolderAsync(FileNode? folder)
    {
        if (folder == null || !folder.IsDirectory) return;

        try
        {
            // 打开文件夹选择器让用户选择下载位置
            var dialog = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var mainWindow = dialog?.MainWindow;
            if (mainWindow == null)
            {
                await _dialogService.ShowErrorAsync("错误", "无法打开文件夹选择器");
                return;
            }

            var storageProvider = mainWindow.StorageProvider;
            var options = new FolderPickerOpenOptions
            {
                Title = $"选择 \"{folder.FileName}\" 的下载位置",
                AllowMultiple = false
            };

            var result = await storageProvider.OpenFolderPickerAsync(options);

            // An empty result means the picker was closed without a choice.
            if (result.Count == 0)
            {
                return; // 用户取消
            }

            // The folder is recreated under the chosen directory; for example, picking D:\Backup
            // for the folder "Music" downloads into D:\Backup\Music.
            var targetDir = System.IO.Path.Combine(result[0].Path.LocalPath, folder.FileName);
            await _transferService.AddFolderDownloadTaskAsync(folder, targetDir);
            _notificationService.ShowInfo($"开始下载文件夹: {folder.FileName}", 3.0);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("文件夹下载失败", $"无法开始下载文件夹：{ex.Message}");
        }
    }

    /// <summary>
    /// 下载文件或文件夹到指定路径
    /// </summary>
    private async Task DownloadFileToPathAsync(FileNode file, string targetPath)
    {
        if (file == null)
            return;

        try
        {
            // Folders get a same-named subfolder of targetPath with no picker. This is what lets
            // DownloadSelectedFilesAsync send a mixed selection to one place.
            if (file.IsDirectory)
            {
                // 文件夹下载：在目标路径下创建与文件夹同名的子目录
                var targetDir = System.IO.Path.Combine(targetPath, file.FileName);
                await _transferService.AddFolderDownloadTaskAsync(file, targetDir);
                return;
            }

            // 确保目标目录存在
            System.IO.Directory.CreateDirectory(targetPath);

            // 生成不冲突的文件名
            var filePath = System.IO.Path.Combine(targetPath, file.FileName);
            var counter = 1;
            var nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(file.FileName);
            var extension = System.IO.Path.GetExtension(file.FileName);

            while (System.IO.File.Exists(filePath))
            {
                filePath = System.IO.Path.Combine(targetPath, $"{nameWithoutExt} ({counter}){extension}");
                counter++;
            }

            // 开始下载
            _transferService.AddDownloadTask(file, filePath);
        }
        catch (Exception ex)
        {
            // Errors are reported per file and not rethrown, so a batch caller carries on with the
            // next file.
            await _dialogService.ShowErrorAsync("下载失败", $"无法下载 {file.FileName}：{ex.Message}");
        }
    }

    /// <summary>
    /// 删除文件命令
    /// </summary>
    [RelayCommand]
    private async Task DeleteFileAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            // Deletion needs a confirmed dialog, and IsLoading is raised only after confirmation.
            var confirmed = await _dialogService.ShowConfirmAsync(
                "确认删除",
                $"确定要删除 \"{file.FileName}\" 吗？\n\n文件将被移动到回收站。");

            if (!confirmed)
                return;

            IsLoading = true;

            var response = await _fileService.DeleteFilesAsync(new List<string> { file.FileId });

            if (response.Success)
            {
                // On success, the item is removed from both lists locally instead of reloading the
                // page.
                Files.Remove(file);
                FilteredAndSortedFiles.Remove(file);
                _notificationService.ShowSuccess($"已删除 \"{file.FileName}\"", 3.0);
            }
            else
            {
                _notificationService.ShowError($"删除失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("删除失败", $"无法删除文件：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 上传文件命令
    /// </summary>
    [RelayCommand]
    private async Task UploadFileAsync()
    {
        try
        {
            // 打开文件选择器
            var dialog = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var mainWindow = dialog?.MainWindow;
            if (mainWindow == null)
            {
                await _dialogService.ShowErrorAsync("错误", "无法打开文件选择器");
                return;
            }

            var storageProvider = mainWindow.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = "选择要上传的文件",
                AllowMultiple = true
            };

            var result = await storageProvider.OpenFilePickerAsync(options);

            if (result == null || result.Count == 0)
            {
                return;
            }

            // 对每个选中的文件添加上传任务
            foreach (var storageFile in result)
            {
                // Each picked file becomes one upload task into CurrentFolderId, and the
                // notification shows only its name.
                var filePath = storageFile.Path.LocalPath;
                var fileName = System.IO.Path.GetFileName(filePath);

                // 添加上传任务
                _transferService.AddUploadTask(filePath, CurrentFolderId);

                _notificationService.ShowInfo($"开始上传: {fileName}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("上传失败", $"无法开始上传：{ex.Message}");
        }
    }

    /// <summary>
    /// 新建文件夹命令
    /// </summary>
    [RelayCommand]
    private async Task CreateFolderAsync()
    {
        try
        {
            // The dialog is prefilled with a default name. A cancel, or an empty or
            // whitespace-only answer, creates nothing.
            var folderName = await _dialogService.ShowInputAsync(
                "新建文件夹",
                "请输入文件夹名称：",
                "新建文件夹");

            if (string.IsNullOrWhiteSpace(folderName))
                return;

            IsLoading = true;

            var response = await _fileService.CreateFolderAsync(CurrentFolderId, folderName);

            if (response.Success)
            {
                _notificationService.ShowSuccess($"已创建文件夹 \"{folderName}\"", 3.0);
                // The reload shows the new folder in its sorted position.
                await LoadFilesAsync();
            }
            else
            {
                _notificationService.ShowError($"创建文件夹失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("创建失败", $"无法创建文件夹：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 重命名文件命令
    /// </summary>
    [RelayCommand]
    private async Task RenameFileAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            // The current name is the prefill. The unchanged-name check is an exact comparison, so
            // a change of letter case alone still counts as a rename.
            var newName = await _dialogService.ShowInputAsync(
                "重命名",
                "请输入新名称：",
                file.FileName);

            // 如果用户取消或输入为空，或名称未改变，则返回
            if (string.IsNullOrWhiteSpace(newName) || newName == file.FileName)
                return;

            IsLoading = true;

            var response = await _fileService.RenameFileAsync(file.FileId, newName);

            if (response.Success)
            {
                _notificationService.ShowSuccess($"已重命名为 \"{newName}\"", 3.0);
                await LoadFilesAsync();
            }
            else
            {
                _notificationService.ShowError($"重命名失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("重命名失败", $"无法重命名文件：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 移动文件命令
    /// </summary>
    [RelayCommand]
    private async Task MoveFilesAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            // 对话框返回 null=取消打开对话框, ""(空字符串)=移动到根目录, FolderId=移动到选中文件夹
            var targetFolderId = await _dialogService.ShowFolderPickerAsync();
            // Only null means cancel; an empty string is a valid target meaning the root.
            if (targetFolderId == null)
                return;

            IsLoading = true;

            var response = await _fileService.MoveFilesAsync(new List<string> { file.FileId }, targetFolderId);

            if (response.Success)
            {
                // The moved item no longer belongs to this folder, so it is dropped from both
                // lists without a reload.
                Files.Remove(file);
                FilteredAndSortedFiles.Remove(file);
                _notificationService.ShowSuccess($"已移动 \"{file.FileName}\"", 3.0);
            }
            else
            {
                _notificationService.ShowError($"移动失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("移动失败", $"无法移动文件：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 复制文件命令
    /// </summary>
    [RelayCommand]
    private async Task CopyFilesAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            var targetFolderId = await _dialogService.ShowFolderPickerAsync();
            if (targetFolderId == null)
                return;

            IsLoading = true;

            var response = await _fileService.CopyFilesAsync(new List<string> { file.FileId }, targetFolderId);

            if (response.Success)
            {
                _notificationService.ShowSuccess($"已复制 \"{file.FileName}\"", 3.0);
                // A copy may land in the current folder, so the page is reloaded rather than
                // edited locally.
                await LoadFilesAsync();
            }
            else
            {
                _notificationService.ShowError($"复制失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("复制失败", $"无法复制文件：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 星标文件命令（切换星标状态）
    /// </summary>
    [RelayCommand]
    private async Task StarFileAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            // 切换星标状态（如果当前是星标则取消，否则添加）
            var newStarStatus = !file.IsStarred;

            // The server is asked for the opposite of the current flag, and the local flag changes
            // only after the request succeeds.
            var response = await _fileService.StarFileAsync(file.FileId, newStarStatus);

            if (response.Success)
            {
                // 更新本地状态
                file.IsStarred = newStarStatus;

                var action = newStarStatus ? "已添加星标" : "已取消星标";
                _notificationService.ShowSuccess($"{action}：\"{file.FileName}\"", 3.0);
            }
            else
            {
                _notificationService.ShowError($"操作失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"操作失败：{ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 批量移动选中的文件
    /// </summary>
    [RelayCommand]
    private async Task MoveSelectedFilesAsync()
    {
        // Only checked items of the displayed list count here; SelectedFile on its own is not
        // used.
        var selectedFiles = FilteredAndSortedFiles.Where(f => f.IsSelected).ToList();
        if (!selectedFiles.Any())
        {
            _notificationService.ShowWarning("请先选择要移动的文件", 3.0);
            return;
        }

        try
        {
            var targetFolderId = await _dialogService.ShowFolderPickerAsync();
            if (targetFolderId == null)
                return;

            IsLoading = true;

            var fileIds = selectedFiles.Select(f => f.FileId).ToList();
            var response = await _fileService.MoveFilesAsync(fileIds, targetFolderId);

            if (response.Success)
            {
                // Files loses the moved items, and the reload then rebuilds both lists from the
                // server.
                foreach (var file in selectedFiles.ToList())
                {
                    Files.Remove(file);
                }

                _notificationService.ShowSuccess($"已移动 {selectedFiles.Count} 个文件", 3.0);
                await LoadFilesAsync();
            }
            else
            {
                _notificationService.ShowError($"移动失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("移动失败", $"无法移动文件：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 拖放移动文件到指定文件夹
    /// </summary>
    public async Task MoveFilesToFolderAsync(List<FileNode> filesToMove, string targetFolderId)
    {
        // A null or empty list does nothing.
        if (filesToMove == null || !filesToMove.Any())
            return;

        // 不能移动到自身
        if (filesToMove.Any(f => f.FileId == targetFolderId))
        {
            // Dropping a folder onto itself is refused before any request is sent.
            _notificationService.ShowWarning("不能将文件夹移动到自身", 3.0);
            return;
        }

        // 检查是否已经在目标文件夹中
        if (filesToMove.All(f => f.ParentId == targetFolderId))
        {
            // The drop is refused only when every item already sits in the target; a mixed set is
            // moved as a whole.
            _notificationService.ShowWarning("文件已在目标文件夹中", 3.0);
            return;
        }

        try
        {
            IsLoading = true;

            var fileIds = filesToMove.Select(f => f.FileId).ToList();
            var response = await _fileService.MoveFilesAsync(fileIds, targetFolderId);

            if (response.Success)
            {
                // ToList iterates over a copy, so the loop does not depend on later changes to
                // filesToMove.
                foreach (var file in filesToMove.ToList())
                {
                    Files.Remove(file);
                    FilteredAndSortedFiles.Remove(file);
                }

                _notificationService.ShowSuccess($"已移动 {filesToMove.Count} 个文件", 3.0);
            }
            else
            {
                _notificationService.ShowError($"移动失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"移动失败：{ex.Message}", 3.0);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 批量复制选中的文件
    /// </summary>
    [RelayCommand]
    private async Task CopySelectedFilesAsync()
    {
        var selectedFiles = FilteredAndSortedFiles.Where(f => f.IsSelected).ToList();
        if (!selectedFiles.Any())
        {
            _notificationService.ShowWarning("请先选择要复制的文件", 3.0);
            return;
        }

        try
        {
            var targetFolderId = await _dialogService.ShowFolderPickerAsync();
            if (targetFolderId == null)
                return;

            IsLoading = true;

            var fileIds = selectedFiles.Select(f => f.FileId).ToList();
            var response = await _fileService.CopyFilesAsync(fileIds, targetFolderId);

            if (response.Success)
            {
                // Unlike a single-file copy, a batch copy does not reload the page.
                _notificationService.ShowSuccess($"已复制 {selectedFiles.Count} 个文件", 3.0);
            }
            else
            {
                _notificationService.ShowError($"复制失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("复制失败", $"无法复制文件：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 批量设置星标
    /// </summary>
    [RelayCommand]
    private async Task ToggleStarSelectedFilesAsync()
    {
        var selectedFiles = FilteredAndSortedFiles.Where(f => f.IsSelected).ToList();
        if (!selectedFiles.Any())
        {
            _notificationService.ShowWarning("请先选择要操作的文件", 3.0);
            return;
        }

        try
        {
            IsLoading = true;

            // One status is applied to the whole batch: the opposite of the first selected item's.
            // With a starred file first and an unstarred one second, both end up unstarred.
            var newStarStatus = !selectedFiles[0].IsStarred;
            // Ids travel as one comma-joined string through the same call used for a single file.
            var fileIds = string.Join(",", selectedFiles.Select(f => f.FileId));
            var response = await _fileService.StarFileAsync(fileIds, newStarStatus);

            if (response.Success)
            {
                foreach (var file in selectedFiles)
                {
                    file.IsStarred = newStarStatus;
                }

                var action = newStarStatus ? "已添加星标" : "已取消星标";
                _notificationService.ShowSuccess($"{action}：{selectedFiles.Count} 个文件", 3.0);
            }
            else
            {
                _notificationService.ShowError($"操作失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"操作失败：{ex.Message}", 3.0);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 置顶/取消置顶文件
    /// </summary>
    [RelayCommand]
    private async Task TogglePinFileAsync(FileNode? file)
    {
        if (file == null)
        {
            _notificationService.ShowWarning("请选择要置顶的文件", 3.0);
            return;
        }

        try
        {
            IsLoading = true;

            var newTopStatus = !file.IsPinned;
            var response = await _fileService.SetFileTopAsync(file.FileId, newTopStatus);

            if (response.Success)
            {
                // The flag is set locally, and then the page is reloaded so the pinned item is
                // regrouped by the server listing and ApplyFilterAndSort.
                file.IsPinned = newTopStatus;

                var action = newTopStatus ? "已置顶" : "已取消置顶";
                _notificationService.ShowSuccess($"{action}：{file.FileName}", 3.0);

                // 重新加载文件列表以反映置顶状态
                await LoadFilesAsync();
            }
            else
            {
                _notificationService.ShowError($"操作失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"操作失败：{ex.Message}", 3.0);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 重命名选中的文件（仅限单个文件）
    /// </summary>
    [RelayCommand]
    private async Task RenameSelectedFileAsync()
    {
        // Uses the first checked item in display order. With nothing checked the command does
        // nothing, and any further checked items are ignored.
        var selectedFile = FilteredAndSortedFiles.FirstOrDefault(f => f.IsSelected);
        if (selectedFile != null)
        {
            await RenameFileAsync(selectedFile);
        }
    }

    /// <summary>
    /// 批量下载选中的文件
    /// </summary>
    [RelayCommand]
    private async Task DownloadSelectedFilesAsync()
    {
        var selectedFiles = FilteredAndSortedFiles.Where(f => f.IsSelected).ToList();
        if (!selectedFiles.Any())
        {
            _notificationService.ShowWarning("请先选择要下载的文件", 3.0);
            return;
        }

        try
        {
            var savedDownloadPath = await App.GetService<ISettingsService>()!.GetSettingAsync<string>("DownloadDirectory");
            var defaultDownloadPath = string.IsNullOrEmpty(savedDownloadPath) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") : savedDownloadPath;
            // The default directory is created up front, even when a folder picker will then
            // choose a different place.
            System.IO.Directory.CreateDirectory(defaultDownloadPath);

            // 如果包含文件夹，打开选择对话框
            bool hasDirectory = selectedFiles.Any(f => f.IsDirectory);
            // Plain files go to the settings' download folder (the Downloads folder under the user
            // profile when none is set) without a prompt. A folder picker is shown only when a
            // directory is in the selection.
            string targetPath = defaultDownloadPath;

            if (hasDirectory)
            {
                var dialog = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                var mainWindow = dialog?.MainWindow;
                // Without a main window no picker is shown, and a selection that contains folders
                // also goes to the default directory.
                if (mainWindow != null)
                {
                    var storageProvider = mainWindow.StorageProvider;
                    var options = new FolderPickerOpenOptions
                    {
                        Title = $"选择下载位置（共 {selectedFiles.Count} 个项目）",
                        AllowMultiple = false
                    };

                    var result = await storageProvider.OpenFolderPickerAsync(options);
                    // Closing the picker cancels the whole batch; nothing has been queued at that
                    // point.
                    if (result.Count == 0) return;
                    targetPath = result[0].Path.LocalPath;
                }
            }

            // 统一下载到目标路径
            foreach (var file in selectedFiles)
            {
                // Items are queued one after another. Each failure is reported by
                // DownloadFileToPathAsync, and the loop continues.
                await DownloadFileToPathAsync(file, targetPath);
            }

            // The count is of selected items, including any whose queueing failed.
            _notificationService.ShowSuccess($"已添加 {selectedFiles.Count} 个下载任务", 3.0);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("下载失败", $"批量下载失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 批量删除选中的文件
    /// </summary>
    [RelayCommand]
    private async Task DeleteSelectedFilesAsync()
    {
        var selectedFiles = FilteredAndSortedFiles.Where(f => f.IsSelected).ToList();
        if (!selectedFiles.Any())
        {
            _notificationService.ShowWarning("请先选择要删除的文件", 3.0);
            return;
        }

        try
        {
            var fileCount = selectedFiles.Count;
            // A single item is named in the prompt; several are only counted.
            var message = fileCount == 1
                ? $"确定要删除 \"{selectedFiles[0].FileName}\" 吗？\n\n文件将被移动到回收站。"
                : $"确定要删除选中的 {fileCount} 个文件/文件夹吗？\n\n文件将被移动到回收站。";

            var confirmed = await _dialogService.ShowConfirmAsync("确认删除", message);
            if (!confirmed)
                return;

            IsLoading = true;

            var fileIds = selectedFiles.Select(f => f.FileId).ToList();
            var response = await _fileService.DeleteFilesAsync(fileIds);

            if (response.Success)
            {
                foreach (var file in selectedFiles)
                {
                    Files.Remove(file);
                    FilteredAndSortedFiles.Remove(file);
                }

                _notificationService.ShowSuccess($"已删除 {fileCount} 个文件", 3.0);
            }
            else
            {
                _notificationService.ShowError($"删除失败：{response.ErrorMessage ?? "未知错误"}", 3.0);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"删除失败：{ex.Message}", 3.0);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 分享选中的文件
    /// </summary>
    [RelayCommand]
    private async Task ShareSelectedFilesAsync(FileNode? file)
    {
        // A menu passes the file it was opened on; the toolbar shares the list's selection.
        var selectedFiles = file != null ? new List<FileNode> { file } : FilteredAndSortedFiles.Where(f => f.IsSelected).ToList();
        if (!selectedFiles.Any())
        {
            _notificationService.ShowWarning("请先选择要分享的文件", 3.0);
            return;
        }

        try
        {
            // 打开分享对话框
            var dialog = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var mainWindow = dialog?.MainWindow;
            if (mainWindow == null)
            {
                _notificationService.ShowError("无法打开分享对话框", 3.0);
                return;
            }

            // The dialog view model receives the share service, the chosen files and the owner
            // window.
            var viewModel = new CreateShareDialogViewModel(_shareService, selectedFiles, mainWindow);
            var dialogWindow = new Talrovik.Views.CreateShareDialog(viewModel);

            // The dialog's bool result is not read here.
            await dialogWindow.ShowDialog<bool>(mainWindow);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"创建分享失败：{ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 评分文件
    /// </summary>
    [RelayCommand]
    private async Task RateFileAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            var dialog = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var mainWindow = dialog?.MainWindow;
            if (mainWindow == null)
            {
                _notificationService.ShowError("无法打开评分对话框", 3.0);
                return;
            }

            // 直接打开 Avalonia 评分对话框
            var ratingDialog = new Talrovik.Views.RateFileDialog(file);
            // The dialog receives the FileNode itself, and its result is not read.
            await ratingDialog.ShowDialog<bool>(mainWindow);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"操作失败：{ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 备注/查看文件
    /// </summary>
    [RelayCommand]
    private async Task ViewEditNoteAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            var dialog = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var mainWindow = dialog?.MainWindow;
            if (mainWindow == null)
            {
                _notificationService.ShowError("无法打开备注对话框", 3.0);
                return;
            }

            var noteDialog = new Talrovik.Views.FileNoteDialog(file);
            await noteDialog.ShowDialog<bool>(mainWindow);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"操作失败：{ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 隐藏/取消隐藏文件（未设置隐藏模式时先设置密码）
    /// </summary>
    [RelayCommand]
    private async Task ToggleHideFileAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            // If hidden mode has never been set up, the setup dialog runs first, and a cancel or
            // failed setup ends the command. Once it is set up, hiding or unhiding needs no
            // unlock.
            if (!await _hiddenModeService.IsEnabledAsync() && !await ShowHiddenModeDialogAsync(setup: true))
                return;

            if (file.IsHidden)
            {
                await _hiddenModeService.UnhideFileAsync(file.FileId);
                _notificationService.ShowSuccess($"已取消隐藏：{file.FileName}", 3.0);
            }
            else
            {
                await _hiddenModeService.HideFileAsync(file.FileId, file.FileName, file.IsDirectory);
                _notificationService.ShowSuccess($"已隐藏：{file.FileName}", 3.0);
            }
            // The reload applies the change: while hidden mode is locked, a newly hidden file
            // disappears from the list.
            await LoadFilesAsync();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"操作失败：{ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 开启隐藏模式（显示隐藏文件）：未设置密码时先设置，已设置时输入密码解锁；关闭时重新锁定
    /// </summary>
    private async Task SwitchHiddenModeAsync(bool show)
    {
        // A request that matches the current unlocked state does nothing.
        if (show == await _hiddenModeService.IsUnlockedAsync())
            return;

        if (!show)
        {
            await _hiddenModeService.LockAsync();
        }
        else
        {
            // Turning it on opens the setup dialog when no password exists yet, and the unlock
            // dialog otherwise. The dialog result is not checked; the caller's reload reads the
            // service state, so a cancelled dialog keeps hidden files out.
            await ShowHiddenModeDialogAsync(setup: !await _hiddenModeService.IsEnabledAsync());
        }
    }

    /// <summary>
    /// 显示隐藏模式的设置或解锁对话框，返回是否成功
    /// </summary>
    private async Task<bool> ShowHiddenModeDialogAsync(bool setup)
    {
        var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Without a main window the dialog cannot be owned, and false is returned as if the dialog
        // had been cancelled.
        if (mainWindow == null)
            return false;

        Window dialog = setup ? new HiddenModeSetupDialog() : new HiddenModeUnlockDialog();
        // Each view model also receives its dialog window.
        dialog.DataContext = setup
            ? new HiddenModeSetupViewModel(_hiddenModeService, dialog)
            : new HiddenModeUnlockViewModel(_hiddenModeService, dialog);
        // ShowDialog<bool> yields the value the dialog closes with, and false when it closes with
        // none.
        return await dialog.ShowDialog<bool>(mainWindow);
    }

    /// <summary>
    /// 执行搜索命令
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        // An empty or whitespace-only keyword leaves search mode instead of sending a request.
        if (string.IsNullOrWhiteSpace(SearchKeyword))
        {
            // 关键词为空，退出搜索模式
            IsSearching = false;
            SearchResults.Clear();
            return;
        }

        // Search mode is set before the request, so IsEmptyFolder and IsFileListVisible already
        // hide the folder view while results load.
        IsSearching = true;
        IsLoading = true;

        try
        {
            // A single request fetches at most the first 100 matches. Any failure just empties the
            // results, with no message.
            var response = await _fileService.SearchFilesAsync(SearchKeyword, 0, 100);

            if (response.Success && response.Data != null)
            {
                SearchResults.Clear();
                foreach (var file in response.Data)
                {
                    SearchResults.Add(file);
                }
            }
            else
            {
                SearchResults.Clear();
            }
        }
        catch (Exception)
        {
            SearchResults.Clear();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 清除搜索命令
    /// </summary>
    [RelayCommand]
    private void ClearSearch()
    {
        SearchKeyword = string.Empty;
        IsSearching = false;
        SearchResults.Clear();
    }

    [RelayCommand]
    private async Task ShowFileDetailsAsync(FileNode? file)
    {
        if (file == null) return;

        try
        {
            // 创建文件详情ViewModel
            var detailViewModel = new FileDetailViewModel(_fileService);

            // The window is created before the details load but shown only afterwards. If loading
            // throws, it is never shown and the error is swallowed.
            var detailWindow = new Talrovik.Views.FileDetailWindow
            {
                DataContext = detailViewModel
            };

            // 加载文件详情
            await detailViewModel.LoadFileDetailsAsync(file);

            // 显示详情窗口
            detailWindow.Show();
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    /// <summary>
    /// 导航到模块命令
    /// </summary>
    [RelayCommand]
    private async Task NavigateToModuleAsync(NavigationModule module)
    {
        try
        {
            // 记录原始模块，用于判断是否从全部文件导航出去
            var originalModule = module;

            // 将存储首页统一归类到全部文件
            if (module == NavigationModule.StorageHome)
            {
                // StorageHome is treated as All Files from here on, while originalModule keeps
                // what the caller asked for.
                module = NavigationModule.AllFiles;
            }

            // 如果当前在全部文件且要切换到其他模块，保存当前状态
            if (CurrentModule == NavigationModule.AllFiles && originalModule != NavigationModule.AllFiles && originalModule != NavigationModule.StorageHome)
            {
                // Leaving All Files for any other module snapshots its folder, crumbs and back
                // stack. For example, going from folder X to Search saves X before
                // LoadModuleDataAsync reads it as the search scope.
                SaveAllFilesNavigationState();
            }

            // CurrentModule changes before any loading, so the sidebar flags switch immediately.
            CurrentModule = module;

            // 如果导航回全部文件，恢复保存的状态
            bool isAllFiles = originalModule == NavigationModule.AllFiles || originalModule == NavigationModule.StorageHome;
            if (isAllFiles && _savedAllFilesFolderId != null)
            {
                // Once a snapshot exists, every return to All Files restores it and reloads that
                // folder. The snapshot is not cleared here, so later returns reuse it until the
                // next departure overwrites it.
                RestoreAllFilesNavigationState();
                await LoadFilesAsync();
                return;
            }

            // 重置面包屑和导航状态
            ResetNavigationState(module);

            // 根据模块加载相应数据
            await LoadModuleDataAsync(module);
        }
        catch (Exception ex)
        {
            _notificationService?.ShowError($"导航失败: {ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 保存全部文件的导航状态
    /// </summary>
    private void SaveAllFilesNavigationState()
    {
        _savedAllFilesFolderId = CurrentFolderId;
        // ToList takes a copy, so later edits to Breadcrumbs do not change the snapshot.
        _savedAllFilesBreadcrumbs = Breadcrumbs.ToList();
        // A Stack enumerates from the top down, and its constructor pushes in enumeration order.
        // Reversing first means the bottom item is pushed first, so the copy keeps the original
        // order with the direct parent on top.
        _savedAllFilesNavigationStack = new Stack<BreadcrumbItem>(_navigationStack.Reverse());
    }

    /// <summary>
    /// 恢复全部文件的导航状态
    /// </summary>
    private void RestoreAllFilesNavigationState()
    {
        if (_savedAllFilesFolderId != null)
        {
            // Assigning a different folder id runs OnCurrentFolderIdChanged, which returns to page
            // 1.
            CurrentFolderId = _savedAllFilesFolderId;
        }

        if (_savedAllFilesBreadcrumbs != null)
        {
            Breadcrumbs.Clear();
            foreach (var bc in _savedAllFilesBreadcrumbs)
            {
                Breadcrumbs.Add(bc);
            }
        }

        if (_savedAllFilesNavigationStack != null)
        {
            _navigationStack.Clear();
            // The saved stack enumerates from the top down, so it is reversed to push the bottom
            // item first and keep the direct parent on top.
            foreach (var item in _savedAllFilesNavigationStack.Reverse())
            {
                _navigationStack.Push(item);
            }
            CanGoBack = _navigationStack.Count > 0;
        }

        UpdateCurrentPath();
    }

    /// <summary>
    /// 加载模块数据（抽取的公共方法）
    /// </summary>
    private async Task LoadModuleDataAsync(NavigationModule module)
    {
        // Modules without a case here, such as Social, Life, Help and Transfer, load nothing on
        // navigation; Settings and StorageHome are explicit no-ops.
        switch (module)
        {
            case NavigationModule.AllFiles:
                await LoadFilesAsync();
                break;
            case NavigationModule.CloudDownload:
                await _offlineDownloadViewModel.InitializeAsync();
                break;
            case NavigationModule.RecentOperation:
                await _recentOperationViewModel.InitializeAsync();
                break;
            case NavigationModule.StarredFiles:
                await _starredFilesViewModel.InitializeAsync();
                break;
            case NavigationModule.Labels:
                // Labels loads both the label list and the label filter bar.
                await _labelManagerViewModel.InitializeAsync();
                await _labelFilterViewModel.InitializeAsync();
                break;
            case NavigationModule.LabelFiles:
                await _labelFilesViewModel.InitializeAsync();
                break;
            case NavigationModule.LocalDownload:
                await _localDownloadViewModel.InitializeAsync();
                break;
            case NavigationModule.ShareList:
                await _shareListViewModel.InitializeAsync();
                break;
            case NavigationModule.ReceivedShare:
                await ReceivedShareViewModel.InitializeAsync();
                break;
            case NavigationModule.FamilyShare:
                await _familyShareViewModel.InitializeAsync();
                break;
            case NavigationModule.RecycleBin:
                await _recycleBinViewModel.InitializeAsync();
                break;
            case NavigationModule.RecentUpload:
                await _recentUploadViewModel.InitializeAsync();
                break;
            case NavigationModule.RecentReceive:
                await _recentReceiveViewModel.InitializeAsync();
                break;
            case NavigationModule.MyListen:
                await _myListenViewModel.InitializeAsync();
                break;
            case NavigationModule.MyWatch:
                await _myWatchViewModel.InitializeAsync();
                break;
            case NavigationModule.Backup:
                await _backupViewModel.InitializeAsync();
                break;
            case NavigationModule.Notes:
                await _notesViewModel.InitializeAsync();
                break;
            case NavigationModule.Credentials:
                await _credentialsViewModel.InitializeAsync();
                break;
            case NavigationModule.Search:
                // The "current folder" scope of the search page is the folder open in All Files.
                _searchViewModel.DirectoryId = _savedAllFilesFolderId ?? "0";
                await _searchViewModel.InitializeAsync();
                break;
            case NavigationModule.Settings:
                break;
            case NavigationModule.StorageHome:
                break;
            case NavigationModule.Chat:
                // The Chat module loads the friends view model, not the chat view model.
                await _friendsViewModel.InitializeAsync();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// 导航到标签下的文件页面（供 LabelManagerViewModel 调用）
    /// </summary>
    public async Task NavigateToLabelFilesAsync(string labelId, string labelName, string labelColor)
    {
        // Label files are loaded before the navigation, so the page already has its label when
        // LoadModuleDataAsync then initialises it.
        await _labelFilesViewModel.LoadLabelFilesAsync(labelId, labelName, labelColor);
        await NavigateToModuleAsync(NavigationModule.LabelFiles);
    }

    /// <summary>
    /// 按文件 ID 打开文件（导航到其所在目录并选中该文件）
    /// </summary>
    public async Task OpenFileByIdAsync(string fileId)
    {
        try
        {
            // 获取文件详情以得到所在文件夹
            var detailResponse = await _fileService.GetFileInfoAsync(fileId);
            // A failed lookup ends with an error and no navigation.
            if (!detailResponse.Success || detailResponse.Data == null)
            {
                _notificationService.ShowError("无法找到该文件", 3.0);
                return;
            }

            var fileNode = detailResponse.Data;

            // 切换到全部文件页面
            if (CurrentModule != NavigationModule.AllFiles)
            {
                // The module is set directly, so the All Files snapshot is neither saved nor
                // restored here.
                CurrentModule = NavigationModule.AllFiles;
            }

            // 文件就在当前文件夹中时直接刷新并选中
            if (fileNode.ParentId == CurrentFolderId)
            {
                // When the file's parent folder is already open, only the current page is reloaded
                // and searched. A file beyond that page is not found, and nothing is selected.
                await LoadFilesAsync();
                var foundFile = Files.FirstOrDefault(f => f.FileId == fileId);
                if (foundFile != null)
                {
                    SelectedFile = foundFile;
                }
                return;
            }

            // 重置导航状态
            Breadcrumbs.Clear();
            _navigationStack.Clear();
            Breadcrumbs.Add(new BreadcrumbItem("0", "我的文件"));

            // 构建从文件到根的路径
            CurrentFolderId = fileNode.ParentId;
            // This call also lists files, but only its ancestor path is used here; the listing
            // itself comes from LoadFilesAsync below.
            var pathResponse = await _fileService.GetFileListWithPathAsync(fileNode.ParentId, 0, PageSize, "user_utime", false);
            // On failure or an empty path, only the root crumb remains, while CurrentFolderId
            // already points at the parent.
            if (pathResponse.Success && pathResponse.Data.path.Count > 0)
            {
                Breadcrumbs.Clear();
                Breadcrumbs.Add(new BreadcrumbItem("0", "我的文件"));
                foreach (var ancestor in pathResponse.Data.path.Skip(1)) // path[0] is the root, the first crumb
                {
                    Breadcrumbs.Add(new BreadcrumbItem(ancestor.FileId, ancestor.FileName));
                }
            }

            UpdateCurrentPath();
            CanGoBack = CurrentFolderId != "0";

            await LoadFilesAsync();

            // 选中并高亮该文件
            var targetFile = Files.FirstOrDefault(f => f.FileId == fileId);
            if (targetFile != null)
            {
                // Setting SelectedFile runs OnSelectedFileChanged, which makes the target the only
                // checked item.
                SelectedFile = targetFile;
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"打开文件失败: {ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 导航到指定云路径的文件夹（供 BackupViewModel 调用）
    /// folderId == "0" 表示根目录，其他值为 115 文件夹 ID
    /// </summary>
    public async Task NavigateToCloudFolderAsync(string folderId)
    {
        // A null or empty id means the root.
        if (string.IsNullOrEmpty(folderId))
            folderId = "0";

        try
        {
            // 切换到全部文件页面
            if (CurrentModule != NavigationModule.AllFiles)
            {
                CurrentModule = NavigationModule.AllFiles;
            }

            // 重置导航状态
            Breadcrumbs.Clear();
            _navigationStack.Clear();
            Breadcrumbs.Add(new BreadcrumbItem("0", "我的文件"));

            // The folder id is set before the path lookup, so the listing below shows this folder
            // even if that lookup fails.
            CurrentFolderId = folderId;

            // 如果不是根目录，获取路径并重建面包屑
            if (folderId != "0")
            {
                // The root needs no lookup. Other folders rebuild their trail from the server
                // path, the same way as in OpenFileByIdAsync.
                var pathResponse = await _fileService.GetFileListWithPathAsync(folderId, 0, PageSize, "user_utime", false);
                if (pathResponse.Success && pathResponse.Data.path.Count > 0)
                {
                    Breadcrumbs.Clear();
                    Breadcrumbs.Add(new BreadcrumbItem("0", "我的文件"));
                    foreach (var ancestor in pathResponse.Data.path.Skip(1)) // path[0] is the root, the first crumb
                    {
                        Breadcrumbs.Add(new BreadcrumbItem(ancestor.FileId, ancestor.FileName));
                    }
                }
            }

            UpdateCurrentPath();
            CanGoBack = CurrentFolderId != "0";

            await LoadFilesAsync();
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    /// <summary>
    /// 打开传输列表
    /// </summary>
    [RelayCommand]
    private void OpenTransferList()
    {
        try
        {
            // The transfer window comes from the application's service container and is shown
            // without an owner.
            var transferWindow = App.GetService<Talrovik.Views.TransferWindow>();
            transferWindow.Show();
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    /// <summary>
    /// 传输任务添加事件处理
    /// </summary>
    private void OnTransferTaskAdded(object? sender, TransferTask task)
    {
        // Each task the transfer service reports as added is appended to Transfers in arrival
        // order.
        Transfers.Add(task);
    }

    /// <summary>
    /// 传输任务更新事件处理
    /// </summary>
    private void OnTransferTaskUpdated(object? sender, TransferTask task)
    {
        // UI会通过绑定自动更新
    }

    #region 文件拖放支持

    /// <summary>
    /// 处理文件拖入事件（外部文件拖入应用）
    /// </summary>
    public async Task HandleFileDropAsync(IEnumerable<string> filePaths)
    {
        if (filePaths == null) return;

        foreach (var filePath in filePaths)
        {
            // Each path has its own try block, so one failing upload does not stop the remaining
            // paths.
            try
            {
                // Directory existence is checked first. A path that is neither an existing file
                // nor a directory is reported as missing.
                var isDirectory = System.IO.Directory.Exists(filePath);
                if (System.IO.File.Exists(filePath) && !isDirectory)
                {
                    // 上传文件
                    var fileName = System.IO.Path.GetFileName(filePath);
                    _transferService.AddUploadTask(filePath, CurrentFolderId);
                    _notificationService.ShowInfo($"开始上传: {fileName}", 3.0);
                }
                else if (isDirectory)
                {
                    // 上传文件夹
                    await _transferService.AddFolderUploadTaskAsync(filePath, CurrentFolderId);
                    var folderName = System.IO.Path.GetFileName(filePath);
                    _notificationService.ShowInfo($"开始上传文件夹: {folderName}", 3.0);
                }
                else
                {
                    // 文件/文件夹不存在
                    _notificationService.ShowError($"文件或文件夹不存在: {System.IO.Path.GetFileName(filePath)}", 3.0);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"上传失败: {ex.Message}", 3.0);
            }
        }
    }

    /// <summary>
    /// 检查是否接受拖入的文件
    /// </summary>
    public bool CanAcceptFileDrop(IEnumerable<string>? filePaths)
    {
        // 接受所有类型的文件拖入
        return filePaths != null && filePaths.Any();
    }

    #endregion

    #region 快捷键支持

    /// <summary>
    /// 处理快捷键动作
    /// </summary>
    public void HandleShortcutAction(ShortcutAction action)
    {
        // Each case runs a generated command through Execute, which starts an async command
        // without waiting for it. Actions with no case here are ignored.
        switch (action)
        {
            case ShortcutAction.Open:
                // 打开选中的文件
                if (SelectedFile != null)
                {
                    OpenFileCommand.Execute(SelectedFile);
                }
                break;

            case ShortcutAction.Delete:
                // 删除选中的文件
                if (SelectedFile != null)
                {
                    DeleteFileCommand.Execute(SelectedFile);
                }
                break;

            case ShortcutAction.Rename:
                // 重命名选中的文件
                if (SelectedFile != null)
                {
                    RenameFileCommand.Execute(SelectedFile);
                }
                break;

            case ShortcutAction.ShowInfo:
                // 显示文件详情
                if (SelectedFile != null)
                {
                    ShowFileDetailsCommand.Execute(SelectedFile);
                }
                break;

            case ShortcutAction.Duplicate:
                // 复制文件
                if (SelectedFile != null)
                {
                    CopyFilesCommand.Execute(SelectedFile);
                }
                break;

            // Both shortcuts use the same back stack and do nothing while CanGoBack is false.
            case ShortcutAction.GoBack:
            case ShortcutAction.GoToParent:
                // 返回上一级
                if (CanGoBack)
                {
                    GoBackCommand.Execute(null);
                }
                break;

            case ShortcutAction.Refresh:
                // 刷新
                RefreshCommand.Execute(null);
                break;

            case ShortcutAction.ClearSearch:
                // 清除搜索
                if (IsSearching)
                {
                    ClearSearchCommand.Execute(null);
                }
                break;

            case ShortcutAction.Star:
                if (SelectedFile != null) StarFileCommand.Execute(SelectedFile);
                break;

            // Select-all toggles, so pressing it a second time unchecks everything.
            case ShortcutAction.SelectAll:
                ToggleSelectAllCommand.Execute(null);
                break;

            // Preferences opens the settings window through OpenSettingsCommand.
            case ShortcutAction.Preferences:
                OpenSettingsCommand.Execute(null);
                break;
        }
    }

    #endregion

    /// <summary>
    /// 打开用户详细信息窗口
    /// </summary>
    [RelayCommand]
    private void OpenUserProfile()
    {
        try
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as Window;
            if (mainWindow == null)
                return;

            // The profile window binds to this view model itself, so it shows the same UserInfo
            // and space figures as the sidebar.
            var profileWindow = new Talrovik.Views.UserProfileWindow
            {
                DataContext = this
            };
            // ShowDialog is not awaited, so the method returns while the modal window is still
            // open. The try block only catches errors raised while opening it.
            profileWindow.ShowDialog(mainWindow);
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    /// <summary>
    /// 打开设置窗口
    /// </summary>
    [RelayCommand]
    private void OpenSettings()
    {
        try
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as Window;
            if (mainWindow == null)
                return;

            // The settings window binds to the shared settings view model, the same instance that
            // supplies DownloadDirectory for single-file downloads.
            var settingsWindow = new Talrovik.Views.SettingsWindow
            {
                DataContext = _settingsViewModel
            };
            settingsWindow.ShowDialog(mainWindow);
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    /// <summary>
    /// 打开帮助与反馈独立窗口
    /// </summary>
    [RelayCommand]
    private void OpenHelp()
    {
        try
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as Window;
            if (mainWindow == null)
                return;

            var helpWindow = new Talrovik.Views.HelpWindow
            {
                DataContext = _helpViewModel
            };
            helpWindow.ShowDialog(mainWindow);
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    /// <summary>
    /// 存储空间大小格式化（较大单位保留两位小数）
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        // The value is divided by 1024 until it is below 1024 or the largest unit is reached.
        // Bytes print as whole numbers; larger units print with more decimals the smaller the
        // value is.
        string[] sizeUnits = { "B", "KB", "MB", "GB", "TB", "PB" };
        double size = bytes;
        int unitIndex = 0;

        while (size >= 1024 && unitIndex < sizeUnits.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        // For example, 1536 bytes gives "1.5KB", 16252928 gives "15.5MB", 123456789 gives "118MB"
        // and 0 gives "0B". A negative count never enters the loop and prints as bytes.
        // Interpolation uses the current culture's decimal separator.
        return unitIndex == 0
            ? $"{size:0}{sizeUnits[unitIndex]}"
            : size >= 100
                ? $"{size:0}{sizeUnits[unitIndex]}"
                : size >= 10
                    ? $"{size:0.#}{sizeUnits[unitIndex]}"
                    : $"{size:0.##}{sizeUnits[unitIndex]}";
    }

    /// <summary>
    /// 打开外部文件（从本地文件系统拖入或右键打开）
    /// </summary>
    public async Task OpenExternalFileAsync(string filePath)
    {
        try
        {
            // Only existing files are accepted; a directory path fails this check.
            if (!System.IO.File.Exists(filePath))
            {
                _notificationService.ShowError($"文件不存在: {filePath}", 3.0);
                return;
            }

            // Only the lowercased extension is passed to the type checks; for example, "Clip.MP4"
            // yields ".mp4". A name with no extension yields an empty string and falls through to
            // the default app.
            var extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            var fileName = System.IO.Path.GetFileName(filePath);

            // Every branch ends in the system default application; the order only decides which
            // wrapper is used.
            if (IsImageFile(extension))
            {
                await OpenImageViewerAsync(filePath);
            }
            else if (IsVideoFile(extension))
            {
                await OpenVideoPlayerAsync(filePath);
            }
            else if (IsAudioFile(extension))
            {
                await OpenAudioPlayerAsync(filePath);
            }
            else if (IsDocumentFile(extension))
            {
                await OpenDocumentViewerAsync(filePath);
            }
            else
            {
                // 默认使用系统默认应用打开
                OpenWithSystemDefaultApp(filePath);
            }

            _notificationService.ShowSuccess($"正在打开: {fileName}", 3.0);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"无法打开文件: {ex.Message}", 3.0);
        }
    }

    private async Task OpenImageViewerAsync(string filePath)
    {
        // 使用系统默认应用打开图片
        OpenWithSystemDefaultApp(filePath);
        // Each wrapper only hands off to OpenWithSystemDefaultApp; the completed task gives the
        // async method something to await.
        await Task.CompletedTask;
    }

    private async Task OpenVideoPlayerAsync(string filePath)
    {
        // 使用系统默认应用打开视频
        OpenWithSystemDefaultApp(filePath);
        await Task.CompletedTask;
    }

    private async Task OpenAudioPlayerAsync(string filePath)
    {
        // 使用系统默认应用打开音频
        OpenWithSystemDefaultApp(filePath);
        await Task.CompletedTask;
    }

    private async Task OpenDocumentViewerAsync(string filePath)
    {
        // 使用系统默认应用打开文档
        OpenWithSystemDefaultApp(filePath);
        await Task.CompletedTask;
    }

    private void OpenWithSystemDefaultApp(string filePath)
    {
        try
        {
            // With UseShellExecute, the operating system opens the path with the application
            // associated with its type. A start failure is reported here and not rethrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"无法打开文件: {ex.Message}", 3.0);
        }
    }

    /// <summary>
    /// 退出登录命令
    /// </summary>
    [RelayCommand]
    private async Task LogoutAsync()
    {
        try
        {
            // 调用服务注销
            await _authService.LogoutAsync();

            // 清理用户数据
            UserInfo = null;
            Files.Clear();
            Breadcrumbs.Clear();

            // 持久化传输任务状态
            _transferService.SaveAllTasks();

            _notificationService.ShowSuccess("已退出登录", 3.0);

            // 显示登录窗口并关闭主窗口
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            if (lifetime != null)
            {
                // The old main window is kept aside so it can be closed after the login window has
                // taken over.
                var oldMainWindow = lifetime.MainWindow;

                // 创建并显示新的登录窗口
                var loginWindow = App.GetService<Talrovik.Views.LoginWindow>();
                if (loginWindow != null)
                {
                    loginWindow.Show();
                    // The login window becomes the lifetime's MainWindow before the old one
                    // closes, so the application always has a main window during the swap.
                    lifetime.MainWindow = loginWindow;
                }

                // 关闭旧的主窗口
                oldMainWindow?.Close();
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"退出登录失败: {ex.Message}", 3.0);
        }
    }
}
