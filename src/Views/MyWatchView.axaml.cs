using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class MyWatchView : UserControl
{
    public MyWatchView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Tap handlers forward to the view model's commands; the "as" cast and "?." make a tap a no-op
    /// when DataContext is null or another type, instead of throwing.
    /// </summary>
    private void OnViewAllRecentWatchTapped(object? sender, TappedEventArgs e)
    {
        var vm = DataContext as MyWatchViewModel;
        // Execute is called without checking CanExecute, so any guard on the command is bypassed
        // here.
        vm?.ViewAllRecentWatchCommand.Execute(null);
    }

    private void OnViewAllCollectionsTapped(object? sender, TappedEventArgs e)
    {
        var vm = DataContext as MyWatchViewModel;
        vm?.ViewAllCollectionsCommand.Execute(null);
    }

    private void OnViewAllRecentAddTapped(object? sender, TappedEventArgs e)
    {
        var vm = DataContext as MyWatchViewModel;
        vm?.ViewAllRecentAddCommand.Execute(null);
    }

    private void OnViewAllNotWatchedTapped(object? sender, TappedEventArgs e)
    {
        var vm = DataContext as MyWatchViewModel;
        vm?.ViewAllNotWatchedCommand.Execute(null);
    }
}
