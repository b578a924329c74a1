/*
 * Loads four shelves of listen collections (recently listened, custom lists, recently added, not
 * listened) and opens a chosen collection. InitializeAsync fetches the first page of 15 items for
 * all four shelves at once. Each loader raises its own busy flag, replaces its shelf's items and
 * stores the server's total only when the response succeeds with a list. The view-all commands
 * then request further pages from the shelf's current item count up to that stored total. They
 * rely on InitializeAsync having run first, because a total of zero makes them do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Talrovik.Views;

namespace Talrovik.ViewModels;

/// <summary>
/// 我的听视图模型
/// </summary>
public partial class MyListenViewModel : ObservableObject
{
    /// <summary>
    /// Supplies every shelf page, both for the first load and for the view-all paging.
    /// </summary>
    private readonly IMultimediaService _multimediaService;
    private readonly IFileOpenService _fileOpenService;

    /// <summary>
    /// Shelf collections are created once and only cleared and refilled afterwards, so bindings to
    /// the same instance keep working.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MyListenCollection> _recentListenItems = new();

    [ObservableProperty]
    private ObservableCollection<MyListenCollection> _customListItems = new();

    [ObservableProperty]
    private ObservableCollection<MyListenCollection> _recentAddItems = new();

    [ObservableProperty]
    private ObservableCollection<MyListenCollection> _notListenedItems = new();

    [ObservableProperty]
    private bool _isLoadingRecentListen;

    [ObservableProperty]
    private bool _isLoadingCustomList;

    [ObservableProperty]
    private bool _isLoadingRecentAdd;

    [ObservableProperty]
    private bool _isLoadingNotListened;

    /// <summary>
    /// Holds the server's total for the shelf. It stays zero until a successful load, which keeps
    /// ViewAllRecentListenAsync from fetching anything.
    /// </summary>
    [ObservableProperty]
    private int _recentListenTotalCount;

    [ObservableProperty]
    private int _customListTotalCount;

    [ObservableProperty]
    private int _recentAddTotalCount;

    [ObservableProperty]
    private int _notListenedTotalCount;

    public MyListenViewModel(IMultimediaService multimediaService, IFileOpenService fileOpenService)
    {
        _multimediaService = multimediaService;
        _fileOpenService = fileOpenService;
    }

    /// <summary>
    /// Chooses how to open a collection. FilesCount 3 opens the detail window. FilesCount 0 with a
    /// pick code opens that single file. FilesCount 0 without a pick code also opens the detail
    /// window. Any exception while opening is swallowed, so the command never fails.
    /// </summary>
    [RelayCommand]
    private async Task PlayCollectionAsync(MyListenCollection? collection)
    {
        if (collection == null)
            return;

        var filesCount = collection.FilesCount;
        if (filesCount > 0)
        {
            try
            {
                var detailWindow = new AudioCollectionDetailWindow(App.GetService<AudioCollectionDetailViewModel>(), collection.Id);
                detailWindow.Show();
            }
            catch (Exception)
            {
            }
        }
        else if (!string.IsNullOrEmpty(collection.PickCode))
        {
            try
            {
                // Turns the collection into a single file node for the open service; a missing
                // FileSize becomes 0.
                var fileNode = new FileNode
                {
                    FileId = collection.Id.ToString(),
                    FileName = collection.Title,
                    PickCode = collection.PickCode,
                    IsDirectory = false,
                    FileSize = collection.FileSize ?? 0
                };

                await _fileOpenService.OpenFileAsync(fileNode);
            }
            catch (Exception)
            {
            }
        }
        else
        {
            try
            {
                var detailWindow = new AudioCollectionDetailWindow(App.GetService<AudioCollectionDetailViewModel>(), collection.Id);
                detailWindow.Show();
            }
            catch (Exception)
            {
            }
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// The arguments match those of LoadRecentListenAsync apart from the offset, so paging
    /// continues the same query.
    /// </summary>
    [RelayCommand]
    private Task ViewAllRecentListenAsync() => LoadRestAsync(RecentListenItems, RecentListenTotalCount, offset => _multimediaService.GetMyListenAsync(1, 15, offset, 1, 0));

    /// <summary>
    /// Continues the query of LoadCustomListAsync, whose first page uses the same size of 15.
    /// </summary>
    [RelayCommand]
    private Task ViewAllCustomListAsync() => LoadRestAsync(CustomListItems, CustomListTotalCount, offset => _multimediaService.GetMyListenCollectionAsync(15, offset));

    [RelayCommand]
    private Task ViewAllRecentAddAsync() => LoadRestAsync(RecentAddItems, RecentAddTotalCount, offset => _multimediaService.GetMyListenAsync(1, 15, offset, 2, 0));

    /// <summary>
    /// Continues the query of LoadNotListenedAsync, which differs from the recently added shelf
    /// only in its last argument.
    /// </summary>
    [RelayCommand]
    private Task ViewAllNotListenedAsync() => LoadRestAsync(NotListenedItems, NotListenedTotalCount, offset => _multimediaService.GetMyListenAsync(1, 15, offset, 2, 2));

    /// <summary>
    /// Adds the further pages of a shelf's request to the shelf until it holds the shelf's total;
    /// a failed or empty page stops it.
    /// </summary>
    private static async Task LoadRestAsync(ObservableCollection<MyListenCollection> items, int totalCount, Func<int, Task<MyListenResponse>> loadPage)
    {
        // Example: 15 items and a total of 40 give requests at offset 15 (15 added, now 30) and
        // offset 30 (10 added, now 40), then the loop ends. A page with more items than remain can
        // push the count past the total.
        while (items.Count < totalCount)
        {
            // The current count serves as the offset, so a page that returns fewer items than
            // requested still leads to the right next offset. Exceptions from the service are not
            // caught here.
            var response = await loadPage(items.Count);
            if (!response.State || response.Data?.List == null || response.Data.List.Count == 0)
                return;
            foreach (var item in response.Data.List)
            {
                items.Add(item);
            }
        }
    }

    public async Task InitializeAsync()
    {
        // The four loads run together and each touches only its own shelf, flag and total. WhenAll
        // waits for all of them and rethrows a failure only after the others finish.
        await Task.WhenAll(
            LoadRecentListenAsync(),
            LoadCustomListAsync(),
            LoadRecentAddAsync(),
            LoadNotListenedAsync()
        );
    }

    private async Task LoadRecentListenAsync()
    {
        // The flag covers the whole request. The finally block clears it even when the service
        // throws.
        IsLoadingRecentListen = true;
        try
        {
            var response = await _multimediaService.GetMyListenAsync(1, 15, 0, 1, 0);
            // When a response fails or has no list, the previous items and total stay as they
            // were.
            if (response.State)
            {
                if (response.Data?.List != null)
                {
                    RecentListenItems.Clear();
                    foreach (var item in response.Data.List)
                    {
                        RecentListenItems.Add(item);
                    }
                    // The total comes from the response's Count rather than the list length, which
                    // is how the view-all command knows more pages exist.
                    RecentListenTotalCount = response.Data.Count;
                }
            }
        }
        finally
        {
            IsLoadingRecentListen = false;
        }
    }

    private async Task LoadCustomListAsync()
    {
        IsLoadingCustomList = true;
        try
        {
            // The custom shelf uses a separate service method that takes a page size and an
            // offset.
            var response = await _multimediaService.GetMyListenCollectionAsync(15, 0);
            if (response.State)
            {
                if (response.Data?.List != null)
                {
                    CustomListItems.Clear();
                    foreach (var item in response.Data.List)
                    {
                        CustomListItems.Add(item);
                    }
                    CustomListTotalCount = response.Data.Count;
                }
            }
        }
        finally
        {
            IsLoadingCustomList = false;
        }
    }

    private async Task LoadRecentAddAsync()
    {
        IsLoadingRecentAdd = true;
        try
        {
            // Same request as the recently listened shelf except for the fourth argument.
            var response = await _multimediaService.GetMyListenAsync(1, 15, 0, 2, 0);
            if (response.State)
            {
                if (response.Data?.List != null)
                {
                    RecentAddItems.Clear();
                    foreach (var item in response.Data.List)
                    {
                        RecentAddItems.Add(item);
                    }
                    RecentAddTotalCount = response.Data.Count;
                }
            }
        }
        finally
        {
            IsLoadingRecentAdd = false;
        }
    }

    private async Task LoadNotListenedAsync()
    {
        IsLoadingNotListened = true;
        try
        {
            // Same request as the recently added shelf except for the last argument.
            var response = await _multimediaService.GetMyListenAsync(1, 15, 0, 2, 2);
            if (response.State)
            {
                if (response.Data?.List != null)
                {
                    NotListenedItems.Clear();
                    foreach (var item in response.Data.List)
                    {
                        NotListenedItems.Add(item);
                    }
                    NotListenedTotalCount = response.Data.Count;
                }
            }
        }
        finally
        {
            IsLoadingNotListened = false;
        }
    }
}
