using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;
using Talrovik.Models;

namespace Talrovik.Views;

public partial class MyListenView : UserControl
{
    public MyListenView()
    {
        InitializeComponent();
    }

    private void OnViewAllRecentListenTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MyListenViewModel vm)
        {
            vm.ViewAllRecentListenCommand.Execute(null);
        }
    }

    private void OnViewAllCustomListTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MyListenViewModel vm)
        {
            vm.ViewAllCustomListCommand.Execute(null);
        }
    }

    private void OnViewAllRecentAddTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MyListenViewModel vm)
        {
            vm.ViewAllRecentAddCommand.Execute(null);
        }
    }

    private void OnViewAllNotListenedTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MyListenViewModel vm)
        {
            vm.ViewAllNotListenedCommand.Execute(null);
        }
    }

    /// <summary>
    /// The collection comes from the tapped button's own DataContext, so a tap on any other sender
    /// is ignored.
    /// </summary>
    private void OnCollectionItemTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Button button && button.DataContext is MyListenCollection collection)
        {
            if (DataContext is MyListenViewModel vm)
            {
                vm.PlayCollectionCommand.Execute(collection);
            }
        }
    }

    /// <summary>
    /// Marking the press handled stops it from bubbling further once playback has been started; the
    /// tap handler can also run for the same button.
    /// </summary>
    private void OnCollectionItemPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Button button && button.DataContext is MyListenCollection collection)
        {
            if (DataContext is MyListenViewModel vm)
            {
                vm.PlayCollectionCommand.Execute(collection);
                e.Handled = true;
            }
        }
    }
}
