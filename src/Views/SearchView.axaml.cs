/*
 * Forwards two pointer gestures to commands on the SearchViewModel in its DataContext: a double
 * tap opens the selected file, and a press on a history TextBlock passes that entry's keyword to
 * SelectHistoryCommand.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;
using Talrovik.Models;

namespace Talrovik.Views;

public partial class SearchView : UserControl
{
    public SearchView()
    {
        InitializeComponent();
    }

    // 处理 DataGrid 双击事件
    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing unless a SearchViewModel is bound and a file is selected.
        if (DataContext is SearchViewModel vm && vm.SelectedFile != null)
        {
            vm.OpenFileCommand.Execute(vm.SelectedFile);
        }
    }

    // 处理历史记录点击
    private void OnHistoryItemClicked(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // The keyword is the TextBlock's own string DataContext, not the view's.
        if (sender is TextBlock textBlock && textBlock.DataContext is string keyword)
        {
            if (DataContext is SearchViewModel vm)
            {
                vm.SelectHistoryCommand.Execute(keyword);
            }
        }
    }
}
