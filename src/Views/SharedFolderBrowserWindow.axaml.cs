/*
 * Window code-behind whose tap handler passes the grid's selected file node to the view model's
 * open command.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class SharedFolderBrowserWindow : Window
{
    public SharedFolderBrowserWindow()
    {
        InitializeComponent();
    }

    private async void OnFileDoubleClick(object? sender, TappedEventArgs e)
    {
        // Exceptions from an async void handler would otherwise be rethrown on the UI context, so
        // all are caught here.
        try
        {
            if (DataContext is not SharedFolderBrowserViewModel viewModel)
                return;

            // Does nothing if nothing is selected or the selection isn't a FileNode.
            if (sender is DataGrid grid && grid.SelectedItem is Models.FileNode file)
            {
                await viewModel.OpenFileCommand.ExecuteAsync(file);
            }
        }
        catch (Exception)
        {
        }
    }
}
