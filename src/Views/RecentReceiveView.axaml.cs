/*
 * Code-behind that opens the recent-received list's selected file on a double-tap by running the
 * main view model's open command.
 */
using Avalonia.Controls;
using Talrovik.Models;
using Talrovik.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.Views;

public partial class RecentReceiveView : UserControl
{
    public RecentReceiveView()
    {
        InitializeComponent();
    }

    private void OnDataGridDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Any other DataContext type yields null, so the tap does nothing.
        var viewModel = DataContext as MainViewModel;
        var selectedFile = viewModel?.RecentReceiveViewModel.SelectedFile;
        if (selectedFile != null)
        {
            // A non-null selection implies the view model is non-null.
            viewModel!.OpenFileCommand.Execute(selectedFile);
        }
    }
}
