/*
 * Lets the user browse folders through a FolderPickerViewModel taken from DataContext and closes
 * with a folder id as its dialog result. When the window opens, it awaits the view model's
 * initialization. Presses on folder tiles either open or select a folder. Select closes with the
 * chosen id, and Cancel closes with null.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Talrovik.Models;
using Talrovik.ViewModels;

namespace Talrovik.Views;

/// <summary>
/// 文件夹选择器窗口
/// </summary>
public partial class FolderPickerWindow : Window
{
    /// <summary>
    /// Null when DataContext is unset or holds another type, so every use below is null-guarded.
    /// </summary>
    public FolderPickerViewModel? ViewModel => DataContext as FolderPickerViewModel;
    public string? SelectedFolderId { get; private set; }

    public FolderPickerWindow()
    {
        InitializeComponent();
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        
        if (ViewModel != null)
        {
            await ViewModel.InitializeAsync();
        }
    }

    private void OnFolderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only presses on a Border whose DataContext is a FileNode count; other presses are
        // ignored.
        if (sender is Border border && border.DataContext is FileNode folder)
        {
            // 双击进入文件夹,单击选择
            if (e.ClickCount == 2)
            {
                ViewModel?.OpenFolderCommand.Execute(folder);
            }
            else
            {
                // 选中文件夹
                if (ViewModel != null)
                {
                    ViewModel.SelectedFolder = folder;
                }
            }
        }
    }

    private void OnSelectClick(object? sender, RoutedEventArgs e)
    {
        var selectedFolder = ViewModel?.SelectedFolder;
        
        // 优先级:
        // 1. 用户主动选中的子文件夹 (SelectedFolder != null)
        // 2. 当前浏览的文件夹本身 (为空时使用根目录"0")
        string? folderId = null;
        if (selectedFolder != null)
        {
            folderId = selectedFolder.FileId;
        }
        else if (ViewModel != null)
        {
            // With no selection and a null CurrentFolderId, this yields "0". With no ViewModel,
            // folderId stays null and the window closes as if cancelled.
            folderId = ViewModel.CurrentFolderId ?? "0";
        }

        SelectedFolderId = folderId;
            
        // The id passed to Close becomes the ShowDialog result, so callers can read either it or
        // SelectedFolderId.
        Close(SelectedFolderId);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        SelectedFolderId = null;
        Close(null);
    }
}
