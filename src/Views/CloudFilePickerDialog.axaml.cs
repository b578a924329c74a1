/*
 * Lets the user browse files from the file service and returns the chosen ones. Each constructor
 * binds a view model as DataContext and loads files once the window's Loaded event fires.
 * ShowDialogAsync sets the selection mode, shows the dialog modally and reads SelectedFiles after
 * it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Talrovik.ViewModels;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.Views;

public partial class CloudFilePickerDialog : Window
{
    private readonly CloudFilePickerDialogViewModel _viewModel;
    
    /// <summary>
    /// Builds a new list copy of the view model's selection each time it is read.
    /// </summary>
    public List<FileNode> SelectedFiles => _viewModel.SelectedFiles.ToList();
    
    public CloudFilePickerDialog()
    {
        InitializeComponent();
        
        // This constructor leaves AllowMultipleSelection at the view model's default.
        var fileService = App.GetService<IFileService>();
        _viewModel = new CloudFilePickerDialogViewModel(fileService);
        DataContext = _viewModel;
        
        // 窗口加载完成后自动加载文件
        Loaded += async (s, e) => await _viewModel.LoadFilesAsync();
    }
    
    public CloudFilePickerDialog(CloudFilePickerDialogViewModel viewModel)
    {
        InitializeComponent();
        
        _viewModel = viewModel;
        DataContext = _viewModel;
        
        // 窗口加载完成后自动加载文件
        Loaded += async (s, e) => await _viewModel.LoadFilesAsync();
    }
    
    private async void FileItem_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Uses the ListBox's SelectedItem rather than the tapped element, and does nothing unless
        // the sender is a ListBox holding a FileNode.
        if (sender is ListBox listBox && listBox.SelectedItem is FileNode fileNode)
        {
            if (fileNode.IsDirectory)
            {
                // 双击文件夹，打开
                await _viewModel.OpenFolderCommand.ExecuteAsync(fileNode);
            }
            else
            {
                // 如果是单选模式（AllowMultipleSelection = false），双击直接确认选择并关闭对话框
                if (!_viewModel.AllowMultipleSelection)
                {
                    _viewModel.ToggleFileSelectionCommand.Execute(fileNode);
                    // The toggle runs before Close(true) so that ShowDialogAsync reads a selection
                    // that reflects this file.
                    Close(true);
                }
                else
                {
                    // 多选模式下，双击仅切换选择状态
                    _viewModel.ToggleFileSelectionCommand.Execute(fileNode);
                }
            }
        }
    }
    
    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        // True tells ShowDialogAsync to return the selection.
        Close(true);
    }
    
    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
    
    /// <summary>
    /// 显示对话框并返回选中的文件
    /// </summary>
    public static async Task<List<FileNode>?> ShowDialogAsync(Window owner, bool allowMultipleSelection = false)
    {
        var fileService = App.GetService<IFileService>();
        var viewModel = new CloudFilePickerDialogViewModel(fileService)
        {
            AllowMultipleSelection = allowMultipleSelection
        };
        
        var dialog = new CloudFilePickerDialog(viewModel);
        var result = await dialog.ShowDialog<bool>(owner);
        
        // Closing without a result, for example from the title bar, gives false, so the method
        // returns null, just as Cancel does.
        return result ? dialog.SelectedFiles : null;
    }
}
