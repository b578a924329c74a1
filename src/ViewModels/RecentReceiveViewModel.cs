/*
 * Pages through recently received files from IFileService forty at a time and exposes the current
 * page as an observable collection for binding. Initialization, refresh, previous and next all end
 * in LoadFilesAsync, which turns CurrentPage into an offset, replaces Files with the returned page
 * and stores TotalCount. IsLoading is shared state: it drops overlapping loads and, together with
 * CurrentPage, decides whether the paging commands can run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 最近接收文件视图模型
/// </summary>
public partial class RecentReceiveViewModel : ObservableObject
{
    private readonly IFileService _fileService;

    /// <summary>
    /// 每页显示数量
    /// </summary>
    private const int PageSize = 40;

    [ObservableProperty]
    private ObservableCollection<FileNode> _files = new();

    [ObservableProperty]
    private FileNode? _selectedFile;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private bool _isLoading;

    /// <summary>
    /// CurrentPage is 1-based, and a change to it or to IsLoading makes both paging commands
    /// re-query CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _currentPage = 1;

    /// <summary>
    /// TotalPages rounds TotalCount up over PageSize, so 85 items give 3 pages; a count of 0 or
    /// less still reports 1 page, which keeps NextPage disabled on an empty list.
    /// </summary>
    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// 总页数
    /// </summary>
    public int TotalPages => TotalCount <= 0 ? 1 : (int)Math.Ceiling(TotalCount / (double)PageSize);

    public RecentReceiveViewModel(IFileService fileService)
    {
        _fileService = fileService;
    }

    /// <summary>
    /// 初始化
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadFilesAsync();
    }

    [RelayCommand]
    private async Task LoadFilesAsync()
    {
        // A call made while a load is running returns at once instead of queuing.
        if (IsLoading) return;

        IsLoading = true;
        
        try
        {
            // 计算偏移量
            var offset = (CurrentPage - 1) * PageSize;
            
            // The offset comes from the current page, so page 3 requests the items starting at
            // offset 80.
            var response = await _fileService.GetRecentReceiveFilesAsync(offset, PageSize);
            
            if (response.Success && response.Data != null)
            {
                Files.Clear();
                foreach (var file in response.Data.Files)
                {
                    Files.Add(file);
                }
                TotalCount = response.Data.TotalCount;
                // TotalPages is computed and raises no change of its own, so it is announced by
                // hand here; the commands are re-queried because CanGoNext depends on the new page
                // count.
                OnPropertyChanged(nameof(TotalPages));
                
                // 更新分页按钮状态
                PreviousPageCommand.NotifyCanExecuteChanged();
                NextPageCommand.NotifyCanExecuteChanged();
            }
            else
            {
                // On an unsuccessful response the list is emptied, but TotalCount and CurrentPage
                // keep their previous values.
                Files.Clear();
            }
        }
        catch (Exception)
        {
            // Exceptions are swallowed and leave an empty list.
            Files.Clear();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            // The page moves before the load so that the offset computed in LoadFilesAsync uses
            // the new page.
            CurrentPage--;
            await LoadFilesAsync();
        }
    }

    private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextPageAsync()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadFilesAsync();
        }
    }

    private bool CanGoNext() => CurrentPage < TotalPages && !IsLoading;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Refresh returns to the first page before reloading.
        CurrentPage = 1;
        await LoadFilesAsync();
    }
}
