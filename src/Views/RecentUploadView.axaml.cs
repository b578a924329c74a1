/*
 * Avalonia code-behind that opens the recent-uploads grid's selected file on double-tap, passing
 * it to the main view model's open-file command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.Models;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class RecentUploadView : UserControl
{
    public RecentUploadView()
    {
        InitializeComponent();
    }

    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A missing DataContext, or one of another type, leaves this null, so the tap does
        // nothing.
        var mainVm = DataContext as MainViewModel;
        if (mainVm?.RecentUploadViewModel.SelectedFile != null)
        {
            mainVm.OpenFileCommand.Execute(mainVm.RecentUploadViewModel.SelectedFile);
        }
    }
}
