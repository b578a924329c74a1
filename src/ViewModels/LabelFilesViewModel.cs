/*
 * Shows one page of the files that carry a chosen label. LoadLabelFilesAsync records the label and
 * resets to page one. Paging, refresh and sort changes all go through LoadFilesAsync, which
 * fetches the current page from the label service, sorts it locally and replaces Files.
 * CurrentPage, TotalPages and the sort settings are the state these commands share. Nothing is
 * fetched until a label id is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace Talrovik.ViewModels;

/// <summary>
/// 标签文件列表 ViewModel
/// </summary>
public partial class LabelFilesViewModel : ObservableObject
{
    private readonly ILabelService _labelService;
    private readonly IFileOpenService _fileOpenService;
    /// <summary>
    /// PageSize sets both how many items each fetch asks for and how TotalPages is computed.
    /// </summary>
    private const int PageSize = 100;

    [ObservableProperty]
    private ObservableCollection<FileNode> _files = new();

    [ObservableProperty]
    private FileNode? _selectedFile;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalCount;

    // 筛选条件
    [ObservableProperty]
    private string _sortField = "user_utime";

    [ObservableProperty]
    private bool _sortAscending = false;

    // 当前选中标签
    [ObservableProperty]
    private string _currentLabelId = string.Empty;

    [ObservableProperty]
    private string _currentLabelName = string.Empty;

    [ObservableProperty]
    private string _currentLabelColor = "#FF0000";

    public LabelFilesViewModel(ILabelService labelService, IFileOpenService fileOpenService)
    {
        _labelService = labelService;
        _fileOpenService = fileOpenService;
    }

    /// <summary>
    /// 加载指定标签的文件列表
    /// </summary>
    public async Task LoadLabelFilesAsync(string labelId, string labelName, string labelColor)
    {
        CurrentLabelId = labelId;
        CurrentLabelName = labelName;
        CurrentLabelColor = labelColor;
        // A new label always starts at its first page, so a page number left over from the
        // previous label is not reused.
        CurrentPage = 1;
        await LoadFilesAsync();
    }

    /// <summary>
    /// 初始化(默认不加载任何文件)
    /// </summary>
    public async Task InitializeAsync()
    {
        // 默认不加载任何文件,等待用户选择标签
        if (!string.IsNullOrEmpty(CurrentLabelId))
        {
            await LoadFilesAsync();
        }
    }

    [RelayCommand]
    private async Task LoadFilesAsync()
    {
        // With no label id the load does nothing, and Files keeps whatever it already held.
        if (string.IsNullOrEmpty(CurrentLabelId))
            return;

        IsLoading = true;

        try
        {
            // Pages are 1-based, so page 1 gives offset 0 and page 3 gives offset 200.
            var offset = (CurrentPage - 1) * PageSize;
            var response = await _labelService.GetFilesByLabelAsync(CurrentLabelId, offset, PageSize);

            // On a failed response or a thrown exception, Files, TotalCount and TotalPages keep
            // their previous values, and only IsLoading is reset.
            if (response.Success && response.Data != null)
            {
                Files.Clear();
                
                // Sorting is applied only to the fetched page, so it orders at most the 100 items
                // on this page, not every file with the label.
                var sortedFiles = ApplySorting(response.Data.Files);
                foreach (var file in sortedFiles)
                {
                    Files.Add(file);
                }

                TotalCount = response.Data.TotalCount;
                // For example, 250 files give 2.5, which rounds up to 3 pages, while 0 files give
                // 0 pages, so NextPage does nothing because 1 < 0 is false.
                TotalPages = (int)Math.Ceiling(TotalCount / (double)PageSize);
            }
        }
        catch (Exception)
        {
            // 静默处理异常
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 打开文件
    /// </summary>
    [RelayCommand]
    private async Task OpenFileAsync(FileNode file)
    {
        if (file == null) return;
        await _fileOpenService.OpenFileAsync(file, null);
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            // The page number changes before the load because LoadFilesAsync takes its offset from
            // CurrentPage.
            CurrentPage--;
            await LoadFilesAsync();
        }
    }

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
    private async Task RefreshAsync()
    {
        await LoadFilesAsync();
    }

    [RelayCommand]
    private async Task ChangeSortAsync(string field)
    {
        // Choosing the active field again flips the direction, while a different field always
        // starts descending.
        if (SortField == field)
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortField = field;
            SortAscending = false;
        }

        await LoadFilesAsync();
    }

    private List<FileNode> ApplySorting(List<FileNode> files)
    {
        // Any field other than "file_name" and "file_size", including the default "user_utime",
        // sorts by ModifyTime. The final OrderByDescending on IsDirectory is a stable LINQ sort,
        // so folders come first and each group keeps the order chosen here.
        var sorted = SortField switch
        {
            "file_name" => SortAscending ? files.OrderBy(f => f.FileName) : files.OrderByDescending(f => f.FileName),
            "file_size" => SortAscending ? files.OrderBy(f => f.FileSize) : files.OrderByDescending(f => f.FileSize),
            _ => SortAscending ? files.OrderBy(f => f.ModifyTime) : files.OrderByDescending(f => f.ModifyTime)
        };

        // 保持文件夹在前
        return sorted.OrderByDescending(f => f.IsDirectory).ToList();
    }
}
