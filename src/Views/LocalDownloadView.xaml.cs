/*
 * Code-behind for the local download view: a tap handler reads the selected entry from the main
 * view model's local download view model and runs its open-folder or open-file command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;
using System;

namespace Talrovik.Views;

public partial class LocalDownloadView : UserControl
{
    public LocalDownloadView()
    {
        InitializeComponent();
    }

    // 处理文件双击事件
    private void OnFileDoubleClick(object? sender, TappedEventArgs e)
    {
        try
        {
            // The handler expects the whole MainViewModel as DataContext, so any other context
            // does nothing.
            if (DataContext is not MainViewModel viewModel)
                return;

            var selectedFile = viewModel.LocalDownloadViewModel.SelectedFile;
            if (selectedFile != null)
            {
                // Directories go to OpenFolderCommand and other entries to OpenFileCommand, each
                // receiving the selected entry.
                if (selectedFile.IsDirectory)
                {
                    viewModel.LocalDownloadViewModel.OpenFolderCommand.Execute(selectedFile);
                }
                else
                {
                    viewModel.LocalDownloadViewModel.OpenFileCommand.Execute(selectedFile);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
