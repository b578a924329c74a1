/*
 * Shows recently uploaded files one page of forty at a time, loading each page from IFileService
 * into an observable collection that the view binds to. CurrentPage and the TotalCount returned by
 * the service decide the offset of each request and whether previous and next paging is allowed.
 * Every path that changes the page calls LoadFilesAsync, and IsLoading keeps two loads from
 * overlapping.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class RecentUploadViewModel : ObservableObject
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

    /// <summary>
    /// While IsLoading is true both paging commands report that they cannot execute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _currentPage = 1;

    /// <summary>
    /// With PageSize 40, a TotalCount of 41 gives 2 pages and 40 gives 1; a count of 0 or less is
    /// treated as a single page.
    /// </summary>
    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// 总页数
    /// </summary>
    public int TotalPages => TotalCount <= 0 ? 1 : (int)Math.Ceiling(TotalCount / (double)PageSize);

    public RecentUploadViewModel(IFileService fileService)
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
        // Overlapping loads are ignored rather than queued.
        if (IsLoading) return;

        IsLoading = true;
        
        try
        {
            // 计算偏移量
            var offset = (CurrentPage - 1) * PageSize;
            
            // Page 2 maps to offset 40 with a limit of 40 items.
            var response = await _fileService.GetRecentUploadFilesAsync(offset, PageSize);
            
            if (response.Success && response.Data != null)
            {
                Files.Clear();
                foreach (var file in response.Data.Files)
                {
                    Files.Add(file);
                }
                TotalCount = response.Data.TotalCount;
                // The computed TotalPages gets a manual change notification, and the paging
                // commands are refreshed against the new total.
                OnPropertyChanged(nameof(TotalPages));

                // 更新分页按钮状态
                PreviousPageCommand.NotifyCanExecuteChanged();
                NextPageCommand.NotifyCanExecuteChanged();
            }
            else
            {
                Files.Clear();
            }
        }
        catch (Exception)
        {
            // Any exception from the service is caught and turned into an empty list, and no error
            // is surfaced to the caller.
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
            CurrentPage--;
            await LoadFilesAsync();
        }
    }

    private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextPageAsync()
    {
        // Staying within TotalPages keeps the requested offset inside the known total.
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
        // Resets to page 1 so the reload starts from the first items.
        CurrentPage = 1;
        await LoadFilesAsync();
    }
}
