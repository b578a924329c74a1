// The code-behind of the episode layout (MyWatchView.2.axaml) that the merge into MyWatchView.axaml
// replaced. It needs VideoApi, AppDialog, WatchHistoryItem and view-model members that no file holds,
// so it stays out of the build (see README).
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Talrovik.ViewModels;
using Talrovik.ViewModels.Folders;

namespace Talrovik.Views;

public partial class MyWatchView : UserControl
{
    static MyWatchView()
    {
        // LibVLC native libraries load once per process, before any instance of this view is
        // built.
        LibVLCSharp.Shared.Core.Initialize();
    }
    private HttpClient? _thumbClient;
    private IFolderNavCommands? _nav;
    public MyWatchView()
    {
        AvaloniaXamlLoader.Load(this);
        DataContextChanged += OnDataContextChanged;
    }



    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is not MyWatchViewModel vm) return;
        _nav = vm.NavCommands;


        if (vm.SearchResults is System.Collections.Specialized.INotifyCollectionChanged changed)
            changed.CollectionChanged += OnSearchResultsChanged;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (DataContext is MyWatchViewModel vm)
        {
            if (vm.SearchResults is INotifyCollectionChanged changed)
                changed.CollectionChanged -= OnSearchResultsChanged;

        }
        // The thumbnail client is dropped on detach, so a later reattach starts with it null.
        _thumbClient?.Dispose(); _thumbClient = null;
    }

    private void OnSearchResultsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is not MyWatchViewModel vm) return;
        // Resets and pure removals carry no NewItems, so only additions start a fetch; each batch
        // of additions starts its own one-shot 300 ms timer.
        if (e.NewItems == null) return;

        // 当新作品结果出现时，300ms 后调 OpenApi 补 dir/webpage
        // (search/video 搜索结果没有 dir/webpage 字段需要 detail 补)
        System.Timers.Timer timer = new(300) { AutoReset = false };
        // The timer fires on a thread-pool thread; the work is posted to the UI thread, which
        // reads SearchResults and writes card properties.
        timer.Elapsed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // Only entries with an empty DirectoryPath and a non-empty pick code are fetched, and
            // Distinct stops duplicate pick codes from being requested twice.
            var uidsToFetch = vm.SearchResults.Where(v => string.IsNullOrEmpty(v.DirectoryPath)).Select(v => v.RelationPickCode).Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();


            foreach (var uid in uidsToFetch)
            {
                try
                {
                    var detail = await VideoApi.DetailAsync(uid);
                    // The lookup runs against SearchResults, so a fetched detail is applied to
                    // the search card that shares the pick code.
                    var display = vm.SearchResults.FirstOrDefault(v => v.RelationPickCode == uid);
                    if (display != null)
                    {
                        display.DirectoryPath = detail.directory_path ?? "";
                        display.WebPageUrl = detail.web_page_url ?? "";
                    }
                }
                catch { /* ignore miss */ }
            }
        });
        timer.Start();
    }

    private void OnEpiButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: MyWatchViewModel vm } && vm.SelectedVideo != null)
        {
            vm.ToggleEpisodeSelectionCommand.Execute(null);
        }
    }

    /// <summary>
    /// Each selection change reloads episodes for the selected video's pick code, not for the
    /// chosen episode.
    /// </summary>
    private async void OnEpiComboChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: MyWatchViewModel vm }
            && vm.SelectedVideo != null)
        {
            await vm.LoadEpisodesForVideoCommand.ExecuteAsync(vm.SelectedVideo.RelationPickCode);
        }
    }

    private async void OnDeleteHistoryClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Border border || DataContext is not MyWatchViewModel vm) return;
        // The clicked Border inherits the card's DataContext, so the record comes from there and
        // not from the page's view model.
        if (border.DataContext is not WatchHistoryItem item) return;

        var confirmed = await AppDialog.ShowAsync(
            "确认删除",
            $"确定要删除《{item.Title}》的播放记录吗？\n这将从 Emby 服务器上永久删除该记录。",
            AppDialog.DialogType.Warning);

        // The record is deleted only after the user confirms the warning dialog.
        if (confirmed)
        {
            await vm.DeleteItemAsync(item);
        }
    }
}
