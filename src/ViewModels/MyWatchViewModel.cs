/*
 * Backs a page of four video shelves: recently watched, collections, recently added and not
 * watched. InitializeAsync starts all four loaders at once, and each one sets its own loading flag
 * and calls the multimedia service with 15 and 0. When the call succeeds and returns a list, the
 * loader refills that shelf and stores the reported total. PlayVideoAsync routes a chosen item:
 * video files go to the file-open service and any other item opens a detail window. Exceptions
 * raised while opening are swallowed, so a failed open leaves the page unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Views;

namespace Talrovik.ViewModels;

public partial class MyWatchViewModel : ObservableObject
{
    private readonly IMultimediaService _multimediaService;
    private readonly IFileOpenService _fileOpenService;

    /// <summary>
    /// Each shelf is cleared and refilled in place by its loader, so the bound collection instance
    /// stays the same for the page's lifetime.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<VideoShelfItem> _recentWatchItems = new();

    [ObservableProperty]
    private ObservableCollection<VideoShelfItem> _collectionItems = new();

    [ObservableProperty]
    private ObservableCollection<VideoShelfItem> _recentAddItems = new();

    [ObservableProperty]
    private ObservableCollection<VideoShelfItem> _notWatchedItems = new();

    /// <summary>
    /// Each loading flag is true only while its loader runs, and the loader's finally block resets
    /// it even when the service call throws.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingRecentWatch;

    [ObservableProperty]
    private bool _isLoadingCollections;

    [ObservableProperty]
    private bool _isLoadingRecentAdd;

    [ObservableProperty]
    private bool _isLoadingNotWatched;

    /// <summary>
    /// Totals come from the response's Data.Count, not from the number of items added, so a shelf
    /// can show 15 items while its total is larger.
    /// </summary>
    [ObservableProperty]
    private int _recentWatchTotalCount;

    [ObservableProperty]
    private int _collectionTotalCount;

    [ObservableProperty]
    private int _recentAddTotalCount;

    [ObservableProperty]
    private int _notWatchedTotalCount;

    public MyWatchViewModel(IMultimediaService multimediaService, IFileOpenService fileOpenService)
    {
        _multimediaService = multimediaService;
        _fileOpenService = fileOpenService;
    }

    [RelayCommand]
    private async Task PlayVideoAsync(VideoShelfItem video)
    {
        if (video == null) return;

        // IsCollection is an integer flag tested before IsVideoFile, so an item marked as both
        // opens the detail window rather than the file.
        if (video.IsCollection == 1)
        {
            try
            {
                // The detail window gets its view model from the app's service container and the
                // item's Id, and Show returns without waiting for the window to close.
                var detailVm = App.GetService<VideoShelfDetailViewModel>();
                var window = new VideoShelfDetailWindow(detailVm, video.Id);
                window.Show();
            }
            catch (Exception)
            {
            }
        }
        else if (video.IsVideoFile)
        {
            try
            {
                // Builds a minimal non-directory FileNode from the shelf item so the file-open
                // service can open it by FileId and PickCode and list its folder by ParentId. The
                // shelf title is used as the file name.
                var fileNode = new FileNode
                {
                    FileId = video.FileId,
                    FileName = video.DisplayTitle,
                    PickCode = video.PickCode,
                    ParentId = video.ParentId.ToString(),
                    IsDirectory = false
                };
                // Awaited inside the try, so errors from opening the file are caught and ignored.
                await _fileOpenService.OpenFileAsync(fileNode);
            }
            catch (Exception)
            {
            }
        }
        else
        {
            // Items that are neither collections nor video files also open the detail window by
            // Id.
            try
            {
                var detailVm = App.GetService<VideoShelfDetailViewModel>();
                var window = new VideoShelfDetailWindow(detailVm, video.Id);
                window.Show();
            }
            catch (Exception)
            {
            }
        }

        await Task.CompletedTask;
    }

    [RelayCommand]
    private void ViewAllRecentWatch() { }

    [RelayCommand]
    private void ViewAllCollections() { }

    [RelayCommand]
    private void ViewAllRecentAdd() { }

    [RelayCommand]
    private void ViewAllNotWatched() { }

    public async Task InitializeAsync()
    {
        // The four loads run concurrently. A loader catches nothing, so an exception from any
        // service call surfaces here after all four tasks have finished, while each flag is still
        // reset by its own finally.
        await Task.WhenAll(
            LoadRecentWatchAsync(),
            LoadCollectionsAsync(),
            LoadRecentAddAsync(),
            LoadNotWatchedAsync()
        );
    }

    private async Task LoadRecentWatchAsync()
    {
        IsLoadingRecentWatch = true;
        try
        {
            var response = await _multimediaService.GetRecentWatchAsync(15, 0);
            // If State is false or Data or List is null, the shelf and its total keep their
            // previous values rather than being emptied.
            if (response.State && response.Data?.List != null)
            {
                RecentWatchItems.Clear();
                foreach (var item in response.Data.List)
                    RecentWatchItems.Add(item);
                RecentWatchTotalCount = response.Data.Count;
            }
        }
        finally
        {
            IsLoadingRecentWatch = false;
        }
    }

    private async Task LoadCollectionsAsync()
    {
        IsLoadingCollections = true;
        try
        {
            var response = await _multimediaService.GetVideoCollectionsAsync(15, 0, 4, 0);
            if (response.State && response.Data?.List != null)
            {
                CollectionItems.Clear();
                foreach (var item in response.Data.List)
                    CollectionItems.Add(item);
                CollectionTotalCount = response.Data.Count;
            }
        }
        finally
        {
            IsLoadingCollections = false;
        }
    }

    private async Task LoadRecentAddAsync()
    {
        IsLoadingRecentAdd = true;
        try
        {
            var response = await _multimediaService.GetRecentAddVideoAsync(15, 0);
            if (response.State && response.Data?.List != null)
            {
                RecentAddItems.Clear();
                foreach (var item in response.Data.List)
                    RecentAddItems.Add(item);
                RecentAddTotalCount = response.Data.Count;
            }
        }
        finally
        {
            IsLoadingRecentAdd = false;
        }
    }

    private async Task LoadNotWatchedAsync()
    {
        IsLoadingNotWatched = true;
        try
        {
            var response = await _multimediaService.GetNotWatchedAsync(15, 0);
            if (response.State && response.Data?.List != null)
            {
                NotWatchedItems.Clear();
                foreach (var item in response.Data.List)
                    NotWatchedItems.Add(item);
                NotWatchedTotalCount = response.Data.Count;
            }
        }
        finally
        {
            IsLoadingNotWatched = false;
        }
    }
}
