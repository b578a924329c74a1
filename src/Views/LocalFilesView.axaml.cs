/*
 * Code-behind for a user control that, on a double tap, asks its view model to open the selected
 * file if that file exists.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class LocalFilesView : UserControl
{
    public LocalFilesView()
    {
        InitializeComponent();
    }

    private void OnFileDoubleClick(object? sender, TappedEventArgs e)
    {
        // The file comes from the view model's current selection, not from the tapped element.
        if (DataContext is LocalFilesViewModel viewModel)
        {
            var fileVm = viewModel.SelectedFile;
            if (fileVm != null && fileVm.FileExists)
            {
                viewModel.OpenFileCommand.Execute(fileVm);
            }
        }
    }
}
