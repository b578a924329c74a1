/*
 * Code-behind for a chat window that hands chat setup and file and image sends to the
 * ChatDetailViewModel held in DataContext. Each entry point does nothing when DataContext is
 * another type. Unlike the file button, the image button opens its own picker and passes only the
 * chosen path on.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Talrovik.Models;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class ChatDetailWindow : Window
{
    public ChatDetailWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 初始化聊天数据
    /// </summary>
    public async void Initialize(Friend friend)
    {
        // 获取ViewModel
        if (DataContext is ChatDetailViewModel viewModel)
        {
            // Because this method is async void, callers get control back before loading finishes
            // and cannot await it.
            await viewModel.InitializeAsync(friend);
        }
    }

    /// <summary>
    /// The view model's file and image sends need this window (as the picker's owner), so the
    /// buttons call them from here.
    /// </summary>
    private async void SendFileButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ChatDetailViewModel viewModel)
        {
            await viewModel.SendFileAsync(this);
        }
    }

    private async void SendImageButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatDetailViewModel viewModel)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择图片",
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
        });
        // Cancelling the picker yields an empty list, so nothing is sent.
        if (files.Count > 0)
        {
            // Only the first pick is used; when the item has no local path, an empty string is
            // passed instead of null.
            await viewModel.SendImageAsync(this, files[0].TryGetLocalPath() ?? "");
        }
    }
}
