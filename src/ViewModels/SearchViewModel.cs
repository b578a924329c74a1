/*
 * Backs a paged file search screen. The keyword, current page, sort field and direction, and scope
 * all feed SearchAsync, which asks the search service for one page of results and refills the
 * bound collection, total count and page count. The paging and sort commands change that state and
 * then rerun the search; the sort commands also reset to page 1. Search history is read through
 * the search service and edited through it. Partial change hooks re-raise derived properties and
 * refresh whether the next and previous page commands can run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace Talrovik.ViewModels;

public partial class SearchViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the result pages and stores the search history; SearchHistory holds only a local
    /// copy that is reread from this service.
    /// </summary>
    private readonly ISearchService _searchService;
    private readonly IFileOpenService _fileOpenService;

    [ObservableProperty] 
    private string _searchKeyword = string.Empty;

    [ObservableProperty]
    private ObservableCollection<FileNode> _searchResults = new();

    [ObservableProperty]
    private ObservableCollection<string> _searchHistory = new();

    [ObservableProperty]
    private FileNode? _selectedFile;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isHistoryVisible;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// These field strings go to the search service unchanged, and the IsSortedBy properties
    /// compare against the same literals, so the two must stay identical.
    /// </summary>
    [ObservableProperty]
    private string _sortField = "user_utime";

    [ObservableProperty]
    private bool _sortAscending;

    [ObservableProperty]
    private string? _directoryId;

    /// <summary>
    /// SearchAsync and ToggleSearchScope compare against the literal "全盘"; any other value limits
    /// the search to DirectoryId.
    /// </summary>
    [ObservableProperty]
    private string _searchScope = "全盘";
    public event EventHandler? ExitSearchRequested;

    private const int PageSize = 100;

    public SearchViewModel(ISearchService searchService, IFileOpenService fileOpenService)
    {
        _searchService = searchService;
        _fileOpenService = fileOpenService;
    }

    /// <summary>
    /// 异步初始化（加载搜索历史）
    /// </summary>
    public async Task InitializeAsync()
    {
        // LoadSearchHistory is synchronous; awaiting a completed task only keeps the async
        // signature.
        LoadSearchHistory();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A blank keyword clears the results without calling the service and leaves CurrentPage as
        // it is. Setting TotalPages to 0 disables both paging commands.
        if (string.IsNullOrWhiteSpace(SearchKeyword))
        {
            SearchResults.Clear();
            TotalCount = 0;
            TotalPages = 0;
            return;
        }

        IsLoading = true;
        IsHistoryVisible = false;

        try
        {
            // For example, page 3 gives an offset of (3 - 1) * 100 = 200.
            var offset = (CurrentPage - 1) * PageSize;
            var (results, totalCount) = await _searchService.SearchAsync(
                SearchKeyword,
                offset,
                PageSize,
                SortField,
                SortAscending,
                SearchScope == "全盘" ? null : DirectoryId);


            // The existing collection is refilled rather than replaced, so OnSearchResultsChanged
            // does not fire and the notifications below must be raised by hand.
            SearchResults.Clear();
            foreach (var file in results)
            {
                SearchResults.Add(file);
            }

            TotalCount = totalCount;
            // 250 hits give Ceiling(2.5) = 3 pages, 100 hits give 1, and 0 hits give 0, which
            // disables both paging commands.
            TotalPages = (int)Math.Ceiling(totalCount / (double)PageSize);

            // 通知结果列表及其派生属性刷新
            OnPropertyChanged(nameof(SearchResults));
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(HasNoResults));
        }
        catch (Exception ex)
        {
            // The exception only goes to debug output; the view falls back to an empty first page.
            System.Diagnostics.Debug.WriteLine(ex);
            SearchResults.Clear();
            TotalCount = 0;
            TotalPages = 0;
            CurrentPage = 1;
            OnPropertyChanged(nameof(SearchResults));
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(HasNoResults));
        }
        finally
        {
            // Setting this triggers OnIsLoadingChanged, so HasNoResults can turn true only after
            // loading ends.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void LoadSearchHistory()
    {
        SearchHistory.Clear();
        var history = _searchService.GetSearchHistory();
        foreach (var item in history)
        {
            SearchHistory.Add(item);
        }
    }

    [RelayCommand]
    private async Task SelectHistoryAsync(string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return;

        // The change hook resets the page only when the keyword actually changes, so the explicit
        // reset covers picking the keyword that is already shown.
        SearchKeyword = keyword;
        CurrentPage = 1;
        await SearchAsync();
    }

    [RelayCommand]
    private void RemoveHistory(string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return;

        _searchService.RemoveSearchHistory(keyword);
        // This removes only the first matching entry from the local list.
        SearchHistory.Remove(keyword);
    }

    [RelayCommand]
    private void ClearHistory()
    {
        _searchService.ClearSearchHistory();
        SearchHistory.Clear();
    }

    [RelayCommand]
    private async Task OpenFileAsync(FileNode file)
    {
        if (file == null) return;

        await _fileOpenService.OpenFileAsync(file);
    }

    [RelayCommand]
    private async Task OpenSelectedFileAsync()
    {
        if (SelectedFile == null) return;
        await OpenFileAsync(SelectedFile);
    }

    /// <summary>
    /// 翻到下一页
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private async Task NextPageAsync()
    {
        // This repeats the CanExecute check so that a direct call still cannot step past the last
        // page.
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await SearchAsync();
        }
    }

    /// <summary>
    /// Both paging commands re-query this from OnCurrentPageChanged and OnTotalPagesChanged.
    /// </summary>
    private bool CanGoToNextPage() => CurrentPage < TotalPages && TotalPages > 0;

    /// <summary>
    /// 返回上一页
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await SearchAsync();
        }
    }

    private bool CanGoToPreviousPage() => CurrentPage > 1;

    /// <summary>
    /// 按时间排序
    /// </summary>
    [RelayCommand]
    private async Task SortByTimeAsync()
    {
        // Clicking the active column flips the direction; switching to this column starts with its
        // default direction.
        if (SortField == "user_utime")
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortField = "user_utime";
            SortAscending = false; // 默认降序（新到旧）
        }

        // The old offset belongs to the previous ordering, so every sort change restarts from the
        // first page.
        CurrentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// 按名称排序
    /// </summary>
    [RelayCommand]
    private async Task SortByNameAsync()
    {
        if (SortField == "file_name")
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortField = "file_name";
            SortAscending = true; // 默认升序（A-Z）
        }

        CurrentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// 按大小排序
    /// </summary>
    [RelayCommand]
    private async Task SortBySizeAsync()
    {
        if (SortField == "file_size")
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortField = "file_size";
            SortAscending = false; // 默认降序（大到小）
        }

        CurrentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// 当前排序字段的派生属性，用于显示列头箭头
    /// </summary>
    public bool IsSortedByTime => SortField == "user_utime";
    public bool IsSortedByName => SortField == "file_name";
    public bool IsSortedBySize => SortField == "file_size";

    /// <summary>
    /// 排序方向箭头指示
    /// </summary>
    public string SortIndicator => SortAscending ? "↑" : "↓";

    /// <summary>
    /// HasNoResults reads IsLoading, so it has to be re-raised by hand.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoResults));
    }

    /// <summary>
    /// 无结果时显示提示（仅关键词非空时才显示「未找到文件」）
    /// </summary>
    public bool HasNoResults => !IsLoading && SearchResults.Count == 0 && !string.IsNullOrWhiteSpace(SearchKeyword);

    /// <summary>是否有数据绑定到列表</summary>
    public bool HasResults => SearchResults.Count > 0;

    /// <summary>切换搜索范围（全盘 ↔ 当前目录）</summary>
    [RelayCommand]
    private void ToggleSearchScope()
    {
        // DirectoryId is kept either way; only the "当前目录" scope passes it to the search, so
        // switching back and forth keeps limiting to the same folder.
        SearchScope = SearchScope == "全盘" ? "当前目录" : "全盘";
    }

    /// <summary>切换搜索历史展示</summary>
    [RelayCommand]
    private void ToggleHistory()
    {
        IsHistoryVisible = !IsHistoryVisible;
        // Searches made since the page opened are in the stored history, so it is reread on
        // showing.
        if (IsHistoryVisible)
        {
            LoadSearchHistory();
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        // This goes through OnSearchKeywordChanged; HasNoResults stays false because the keyword
        // is blank, and history visibility is not changed.
        SearchKeyword = string.Empty;
        SearchResults.Clear();
        TotalCount = 0;
        TotalPages = 0;
        CurrentPage = 1;
    }

    /// <summary>退出搜索界面并通知主页返回文件浏览</summary>
    [RelayCommand]
    private void ExitSearch()
    {
        ClearSearch();
        // The state is cleared before the event is raised, so returning to search starts empty.
        ExitSearchRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>搜索框内容发生变化时，重置到第一页并隐藏搜索历史</summary>
    partial void OnSearchKeywordChanged(string value)
    {
        // Any edit returns to page 1 but does not search. Only non-blank text hides history, so
        // emptying the box leaves the history panel as it was.
        CurrentPage = 1;
        if (!string.IsNullOrWhiteSpace(value))
        {
            IsHistoryVisible = false;
        }
    }

    /// <summary>
    /// This fires only when the whole collection object is replaced, not on Clear or Add.
    /// </summary>
    partial void OnSearchResultsChanged(ObservableCollection<FileNode> value)
    {
        OnPropertyChanged(nameof(HasNoResults));
        OnPropertyChanged(nameof(HasResults));
    }

    partial void OnCurrentPageChanged(int value)
    {
        // The CanExecute results of the paging commands depend on both CurrentPage and TotalPages,
        // so both hooks refresh both commands.
        NextPageCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();
    }

    partial void OnTotalPagesChanged(int value)
    {
        NextPageCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The sort column flags and the arrow are computed properties, so they need explicit
    /// notification.
    /// </summary>
    partial void OnSortFieldChanged(string value)
    {
        OnPropertyChanged(nameof(IsSortedByTime));
        OnPropertyChanged(nameof(IsSortedByName));
        OnPropertyChanged(nameof(IsSortedBySize));
        OnPropertyChanged(nameof(SortIndicator));
    }

    partial void OnSortAscendingChanged(bool value)
    {
        OnPropertyChanged(nameof(SortIndicator));
    }

}
