/*
 * Avalonia view whose data-grid double-tap runs the copy-link command for the selected share.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class ShareListView : UserControl
{
    public ShareListView()
    {
        InitializeComponent();
    }

    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // If DataContext is not a MainViewModel or nothing is selected, the tap does nothing.
        var viewModel = DataContext as MainViewModel;
        if (viewModel?.ShareListViewModel.SelectedShare != null)
        {
            viewModel.ShareListViewModel.CopyLinkCommand.Execute(viewModel.ShareListViewModel.SelectedShare);
        }
    }
}
