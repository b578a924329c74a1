using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.Services;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class MyWatchView : UserControl
{
    public MyWatchView()
    {
        InitializeComponent();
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
