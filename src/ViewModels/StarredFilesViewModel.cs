/*
 * Backs a view of the user's starred items. It requests one server page of 100 entries at a time,
 * keeps that page as the unfiltered source list, and rebuilds the displayed collections from it
 * whenever the keyword, type filter or sort order changes. Unstarring, single or batched, calls
 * the file service and on success removes the node from every list and lowers the total. Selection
 * lives on each node; the view model listens to each displayed node to recount, and a select-all
 * flag makes the count report the server total instead.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 星标文件管理子视图模型
/// 展示用户星标的所有文件夹/文件，支持搜索、筛选、排序功能
/// </summary>
public partial class StarredFilesViewModel : ObservableObject
{
    /// <summary>
    /// Injected services: file data and starring go through the file service, opening through the
    /// open service, messages through the notification service, and the batch confirmation through
    /// the dialog service.
    /// </summary>
    private readonly IFileService _fileService;
    private readonly IFileOpenService _fileOpenService;
    private readonly INotificationService _notificationService;
    private readonly IDialogService _dialogService;
    private const int PageSize = 100;
    // 全选操作的主动意图标志：点击「全选」时置 true，在该次全选操作期间
    // 通过 LoadFilesAsync 追加加载的文件也会被标记为选中；
    // 用户单独点击某个文件的复选框时置 false，之后的追加加载不再自动勾选。
    private bool _isInSelectAllMode;

    /// <summary>
    /// The single current item, used by UnstarSelectedAsync.
    /// </summary>
    [ObservableProperty]
    private FileNode? _selectedFile;

    #region 选择相关属性

    /// <summary>已选中的文件数量</summary>
    public int SelectedFilesCount
    {
        get
        {
            // Once select-all mode is on, the count stops depending on which nodes are loaded or
            // visible.
            if (_isInSelectAllMode)
            {
                // 全选模式下返回服务器总数，
                // 避免懒加载仍在进行时显示残缺数量
                return TotalCount;
            }

            // Only nodes in Files are counted, so items hidden by the keyword or type filter, or
            // on other pages, never contribute.
            return this.Files.Count(f => f.IsSelected);
        }
    }

    /// <summary>是否有选中的文件</summary>
    public bool HasSelectedFiles => SelectedFilesCount > 0;

    [ObservableProperty]
    private ObservableCollection<FileNode> _files = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private bool _isLoading;

    #endregion

    #region 分页相关属性

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalCount;

    #endregion

    #region 排序相关属性

    [ObservableProperty]
    private string _sortField = "user_utime";

    [ObservableProperty]
    private bool _sortAscending;

    #endregion

    #region 筛选相关属性

    [ObservableProperty]
    private string _searchKeyword = string.Empty;

    [ObservableProperty]
    private FileTypeFilter _selectedFileType = FileTypeFilter.All;

    #endregion

    #region 文件列表相关属性

    [ObservableProperty]
    private ObservableCollection<FileNode> _filteredFiles = new();

    [ObservableProperty]
    private ObservableCollection<FileNode> _selectedFiles = new();

    /// <summary>
    /// Raw entries of the current server page before any keyword or type filter; Files and
    /// FilteredFiles are always rebuilt from this list, so filtering and sorting only act within
    /// one page.
    /// </summary>
    private List<FileNode> _allFiles = new();

    #endregion

    public StarredFilesViewModel(IFileService fileService, IFileOpenService fileOpenService, INotificationService notificationService, IDialogService dialogService)
    {
        _fileService = fileService;
        _fileOpenService = fileOpenService;
        _notificationService = notificationService;
        _dialogService = dialogService;
    }

    /// <summary>
    /// 初始化加载星标文件
    /// </summary>
    public async Task InitializeAsync()
    {
        // Loads whatever page CurrentPage points at, which is page 1 on a fresh instance.
        await LoadFilesAsync();
    }

    /// <summary>
    /// 加载星标文件列表
    /// </summary>
    [RelayCommand]
    private async Task LoadFilesAsync()
    {
        IsLoading = true;

        try
        {
            
            // 计算偏移量而非页码（服务器API使用offset）
            int offset = (CurrentPage - 1) * PageSize;
            // The page number becomes an offset: page 3 gives (3 - 1) * 100 = 200.
            var response = await _fileService.GetStarredFilesAsync(offset, PageSize);

            // On an unsuccessful response or missing data nothing is touched, so the previous
            // page's lists and counts stay on screen.
            if (response.Success && response.Data != null)
            {                
                // 存储文件列表
                _allFiles = response.Data.Files;
                // TotalCount is the server-wide count, not the size of this page, and drives both
                // the page count and the select-all count.
                TotalCount = response.Data.TotalCount;

                // 计算总页数
                TotalPages = (int)Math.Ceiling((double)TotalCount / PageSize);

                // 应用筛选和排序
                ApplyFiltersAndSorting();

                // 全选模式下，将新增加载的文件也标记为选中
                if (_isInSelectAllMode && this.Files.Count > 0)
                {
                    // Every node of the rebuilt page is ticked, so moving pages while in
                    // select-all mode keeps the new page selected too.
                    foreach (var file in this.Files)
                    {
                        file.IsSelected = true;
                    }
                    OnPropertyChanged(nameof(SelectedFilesCount));
                    OnPropertyChanged(nameof(HasSelectedFiles));
                }

                // 更新命令状态
                PreviousPageCommand.NotifyCanExecuteChanged();
                // Raised again here because TotalPages has no NotifyCanExecuteChanged attribute,
                // so a new page count would otherwise not re-enable the next-page button.
                NextPageCommand.NotifyCanExecuteChanged();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Exceptions from the load are caught without a message; the finally block still
            // clears the loading flag so the paging commands become available again.
            IsLoading = false;
        }
    }

    /// <summary>
    /// 取消星标
    /// </summary>
    [RelayCommand]
    private async Task UnstarAsync(FileNode? file)
    {
        // A null parameter, such as an unbound command argument, does nothing.
        if (file == null) return;

        try
        {
            // 调用 API 取消星标
            var response = await _fileService.StarFileAsync(file.FileId, false);

            if (response.Success)
            {
                // 标记为未星标
                file.IsStarred = false;

                // 从三个列表中移除
                _allFiles.Remove(file);
                // The node is removed from each list by reference, so only this exact instance
                // disappears; the list is not rebuilt and the current sort order is kept.
                Files.Remove(file);
                FilteredFiles.Remove(file);
                TotalCount--;                

                // 显示通知
                _notificationService.ShowSuccess($"已取消星标：\"{file.FileName}\"");
            }
            else
            {                
                // A failed response leaves the node in the lists and still starred.
                _notificationService.ShowError($"取消星标失败：{response.ErrorMessage ?? "未知错误"}");
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"取消星标失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 取消选中文件的星标
    /// </summary>
    [RelayCommand]
    private async Task UnstarSelectedAsync()
    {
        // With no current item the command is a no-op and shows no message.
        if (SelectedFile == null) return;
        await UnstarAsync(SelectedFile);
    }

    /// <summary>
    /// 批量取消星标
    /// </summary>
    [RelayCommand]
    private async Task BatchUnstarAsync()
    {
        // A snapshot list is taken because the loop below removes items from Files, which would
        // break a live enumeration.
        var selectedFiles = Files.Where(f => f.IsSelected).ToList();

        if (selectedFiles.Count == 0)
        {
            _notificationService.ShowWarning("请先选择要取消星标的文件");
            return;
        }

        try
        {
            // 显示确认对话框
            var result = await _dialogService.ShowConfirmAsync(
                "批量取消星标",
                $"确定要取消 {selectedFiles.Count} 个文件的星标吗？");

            // Declining the dialog returns before IsLoading is set, so no loading state flickers.
            if (!result)
                return;            

            IsLoading = true;

            int successCount = 0;
            int failCount = 0;

            // 逐个取消星标
            foreach (var file in selectedFiles)
            {
                // Each file is tried on its own; an exception or failed response counts as one
                // failure and the loop moves on to the next file.
                try
                {
                    var response = await _fileService.StarFileAsync(file.FileId, false);
                    if (response.Success)
                    {
                        file.IsStarred = false;
                        _allFiles.Remove(file);
                        Files.Remove(file);
                        FilteredFiles.Remove(file);
                        successCount++;                        
                    }
                    else
                    {
                        failCount++;
                    }
                }
                catch
                {
                    failCount++;
                }
            }

            // The total is lowered once by the number that succeeded: 5 selected with 2 failures
            // reduces it by 3.
            TotalCount -= successCount;
            

            // 显示结果通知
            if (failCount == 0)
            {
                _notificationService.ShowSuccess($"已取消 {successCount} 个文件的星标");
            }
            else
            {
                // Any failure, even with successes, produces a warning that reports both counts.
                _notificationService.ShowWarning($"成功 {successCount} 个，失败 {failCount} 个");
            }

            // 更新选择计数
            OnPropertyChanged(nameof(SelectedFilesCount));
            OnPropertyChanged(nameof(HasSelectedFiles));
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"批量取消星标失败：{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 执行搜索
    /// </summary>
    [RelayCommand]
    private void Search()
    {
        // Unlike the live search hook, this applies any keyword, including one of a single
        // character.
        ApplyFiltersAndSorting();
    }

    /// <summary>
    /// 清空搜索
    /// </summary>
    [RelayCommand]
    private void ClearSearch()
    {
        // Assigning the property already refilters through OnSearchKeywordChanged when the old
        // keyword was non-empty; the explicit call covers the case where it was already empty and
        // the setter raised nothing.
        SearchKeyword = string.Empty;
        ApplyFiltersAndSorting();
    }

    /// <summary>
    /// 按文件类型筛选
    /// </summary>
    [RelayCommand]
    private void FilterByType(FileTypeFilter fileType)
    {
        // The change hook for SelectedFileType only refreshes its text and index, so the list must
        // be refiltered here.
        SelectedFileType = fileType;
        ApplyFiltersAndSorting();
    }

    /// <summary>
    /// 刷新文件列表
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadFilesAsync();
    }

    /// <summary>
    /// 下一页
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextPageAsync()
    {
        // The page check is repeated so a direct call still cannot go past the last page.
        if (CurrentPage < TotalPages)
        {
            // The page number changes before the load, and LoadFilesAsync reads it to compute the
            // offset.
            CurrentPage++;
            await LoadFilesAsync();
        }
    }

    /// <summary>
    /// 是否可以前往下一页
    /// </summary>
    private bool CanGoNext() => CurrentPage < TotalPages && !IsLoading;

    /// <summary>
    /// 上一页
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadFilesAsync();
        }
    }

    /// <summary>
    /// 是否可以返回上一页
    /// </summary>
    private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;

    /// <summary>
    /// 按修改时间排序
    /// </summary>
    [RelayCommand]
    private void SortByTime()
    {
        // Choosing the active field again flips the direction; choosing a different field starts
        // newest-first for time.
        if (SortField == "user_utime")
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortField = "user_utime";
            SortAscending = false;
        }
        ApplyFiltersAndSorting();
    }

    /// <summary>
    /// 按名称排序
    /// </summary>
    [RelayCommand]
    private void SortByName()
    {
        if (SortField == "file_name")
        {
            SortAscending = !SortAscending;
        }
        else
        {
            // Names start ascending, while time and size start descending.
            SortField = "file_name";
            SortAscending = true;
        }
        ApplyFiltersAndSorting();
    }

    /// <summary>
    /// 按大小排序
    /// </summary>
    [RelayCommand]
    private void SortBySize()
    {
        if (SortField == "file_size")
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortField = "file_size";
            SortAscending = false;
        }
        ApplyFiltersAndSorting();
    }

    /// <summary>
    /// 打开文件
    /// </summary>
    [RelayCommand]
    private async Task OpenFileAsync(FileNode? file)
    {
        // The module argument lets the open service know the request came from the starred view.
        if (file == null) return;

        // 使用服务打开文件
        // 传递当前模块为星标文件，打开所在位置时返回星标页面
        await _fileOpenService.OpenFileAsync(file, NavigationModule.StarredFiles);
    }

    /// <summary>
    /// 应用筛选和排序
    /// </summary>
    private void ApplyFiltersAndSorting()
    {
        // 从所有文件开始
        IEnumerable<FileNode> filtered = _allFiles;

        // 按关键词筛选
        if (!string.IsNullOrWhiteSpace(SearchKeyword))
        {
            // Both sides are lowercased, so "Report" matches the keyword "rep".
            var keyword = SearchKeyword.ToLower();
            filtered = filtered.Where(f => f.FileName.ToLower().Contains(keyword));
        }

        // 按文件类型筛选
        filtered = SelectedFileType switch
        {
            FileTypeFilter.Folder => filtered.Where(f => f.IsDirectory),
            FileTypeFilter.File => filtered.Where(f => !f.IsDirectory),
            FileTypeFilter.Image => filtered.Where(f => !f.IsDirectory && IsImageFile(f.FileName)),
            FileTypeFilter.Video => filtered.Where(f => !f.IsDirectory && IsVideoFile(f.FileName)),
            FileTypeFilter.Document => filtered.Where(f => !f.IsDirectory && IsDocumentFile(f.FileName)),
            _ => filtered
        };

        // 应用排序
        var sorted = ApplySorting(filtered.ToList());

        // 更新 Files 集合（用于显示）- 完全同步
        // 取消旧节点的事件订阅
        foreach (var oldFile in Files)
        {
            // Handlers are removed before clearing so that a node present in both the old and new
            // list ends up with exactly one subscription and does not raise duplicate recounts.
            oldFile.PropertyChanged -= OnFileNodePropertyChanged;
        }
        // Files and FilteredFiles are cleared and refilled in place with the same nodes in the
        // same order, so the instances stay the same and OnFilesChanged does not run.
        Files.Clear();
        FilteredFiles.Clear();

        foreach (var file in sorted)
        {
            // 订阅新节点的 PropertyChanged 事件
            file.PropertyChanged += OnFileNodePropertyChanged;
            Files.Add(file);
            FilteredFiles.Add(file);
        }

        // Raised by hand because the collection instance is not replaced and its hook does not
        // fire.
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// 文件节点属性变更处理
    /// </summary>
    private void OnFileNodePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // 当文件节点的 IsSelected 属性变更时，通知视图更新
        if (e.PropertyName == nameof(FileNode.IsSelected))
        {
            // Unticking any single node ends select-all mode, so the count falls back to counting
            // ticked nodes; ticking a node never turns the mode on.
            if (sender is FileNode { IsSelected: false })
            {
                _isInSelectAllMode = false;
            }
            OnPropertyChanged(nameof(SelectedFilesCount));
            OnPropertyChanged(nameof(HasSelectedFiles));
        }
    }

    /// <summary>
    /// 全选/取消全选
    /// </summary>
    [RelayCommand]
    private void ToggleSelectAll()
    {
        // All returns true for an empty list, so with no files shouldSelectAll is false and the
        // mode is switched off.
        var shouldSelectAll = !this.Files.All(f => f.IsSelected);
        // The flag is set before the nodes change, so the recount each node triggers already
        // reports the select-all total.
        _isInSelectAllMode = shouldSelectAll;

        foreach (var file in this.Files)
        {
            file.IsSelected = shouldSelectAll;
        }

        // 通知属性变更以更新 UI
        OnPropertyChanged(nameof(SelectedFilesCount));
        OnPropertyChanged(nameof(HasSelectedFiles));
    }

    /// <summary>
    /// 应用排序逻辑
    /// </summary>
    private List<FileNode> ApplySorting(List<FileNode> files)
    {
        // Any unrecognised field falls back to newest-first by modification time.
        return SortField switch
        {
            "file_name" => SortAscending
                ? files.OrderBy(f => f.FileName).ToList()
                : files.OrderByDescending(f => f.FileName).ToList(),
            "file_size" => SortAscending
                ? files.OrderBy(f => f.FileSize).ToList()
                : files.OrderByDescending(f => f.FileSize).ToList(),
            "user_utime" => SortAscending
                ? files.OrderBy(f => f.ModifyTime).ToList()
                : files.OrderByDescending(f => f.ModifyTime).ToList(),
            _ => files.OrderByDescending(f => f.ModifyTime).ToList()
        };
    }

    /// <summary>
    /// 判断是否为图片文件
    /// </summary>
    private static bool IsImageFile(string fileName)
    {
        // Only the final extension counts, with the dot and lowercased, so "a.tar.gz" gives ".gz"
        // and a name with no extension gives an empty string that matches nothing.
        var ext = Path.GetExtension(fileName).ToLower();
        return ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".ico" or ".jpeg" or ".webp";
    }

    /// <summary>
    /// 判断是否为视频文件
    /// </summary>
    private static bool IsVideoFile(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLower();
        return ext is ".mp4" or ".avi" or ".mkv" or ".mov" or ".wmv" or ".flv" or ".m4v" or ".webm";
    }

    /// <summary>
    /// 判断是否为文档文件
    /// </summary>
    private static bool IsDocumentFile(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLower();
        return ext is ".pdf" or ".doc" or ".xls" or ".ppt" or ".txt" or ".docx" or ".xlsx" or ".pptx" or ".md";
    }

    /// <summary>
    /// 是否按修改时间排序
    /// </summary>
    public bool IsSortedByTime => SortField == "user_utime";

    /// <summary>
    /// 是否按名称排序
    /// </summary>
    public bool IsSortedByName => SortField == "file_name";

    /// <summary>
    /// 是否按大小排序
    /// </summary>
    public bool IsSortedBySize => SortField == "file_size";

    /// <summary>
    /// 排序箭头指示器
    /// </summary>
    public string SortIndicator => SortAscending ? "↑" : "↓";

    /// <summary>
    /// 是否有文件
    /// </summary>
    public bool HasFiles => Files.Count > 0;

    /// <summary>
    /// 文件列表是否为空（且非加载中）
    /// </summary>
    public bool IsEmpty => Files.Count == 0 && !IsLoading;

    /// <summary>
    /// 当前文件类型筛选文本
    /// </summary>
    public string FileTypeFilterText => SelectedFileType switch
    {
        FileTypeFilter.Folder => "文件夹",
        FileTypeFilter.File => "文件",
        FileTypeFilter.Image => "图片",
        FileTypeFilter.Video => "视频",
        FileTypeFilter.Document => "文档",
        _ => "全部类型"
    };

    /// <summary>
    /// ComboBox SelectedIndex 访问器
    /// </summary>
    public int SelectedFileTypeIndex
    {
        // The getter casts the enum straight to its number, the same order the setter relies on.
        get => (int)SelectedFileType;
        set
        {
            // Index values outside 0–5 are ignored and keep the current filter. Values in range
            // are cast straight to FileTypeFilter and applied, so this range and the enum order
            // must stay in step.
            if (value >= 0 && value <= 5)
            {
                FilterByType((FileTypeFilter)value);
            }
        }
    }

    partial void OnFilesChanged(ObservableCollection<FileNode> value)
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// IsEmpty depends on the loading flag, so the empty state stays hidden while a load runs.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// The sort indicator is refreshed here too, because a field switch may leave the direction
    /// value unchanged.
    /// </summary>
    partial void OnSortFieldChanged(string value)
    {
        OnPropertyChanged(nameof(IsSortedByTime));
        OnPropertyChanged(nameof(IsSortedByName));
        OnPropertyChanged(nameof(IsSortedBySize));
        OnPropertyChanged(nameof(SortIndicator));
    }

    partial void OnSortAscendingChanged(bool value) => OnPropertyChanged(nameof(SortIndicator));

    /// <summary>
    /// A single character typed live is not applied; clearing the text or reaching two characters
    /// refilters at once.
    /// </summary>
    partial void OnSearchKeywordChanged(string value)
    {
        // 仅在清空或≥2字符时触发实时筛选
        if (string.IsNullOrWhiteSpace(value) || value.Length >= 2)
        {
            ApplyFiltersAndSorting();
        }
    }

    /// <summary>
    /// The list itself is not refiltered here; callers such as FilterByType do that.
    /// </summary>
    partial void OnSelectedFileTypeChanged(FileTypeFilter value)
    {
        OnPropertyChanged(nameof(FileTypeFilterText));
        OnPropertyChanged(nameof(SelectedFileTypeIndex));
    }
}
