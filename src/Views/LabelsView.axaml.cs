/*
 * Code-behind that turns clicks and double-taps in the labels view into calls on the MainViewModel
 * held in DataContext, returning early if that is absent. Add and edit open a LabelEditDialog
 * modally over the hosting window. Only when the dialog's tuple result has true as its first item
 * are its two strings passed to the label manager. After every add, edit or delete, the label
 * filter reloads its list.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Talrovik.ViewModels;
using Talrovik.Models;

namespace Talrovik.Views;

public partial class LabelsView : UserControl
{
    public LabelsView()
    {
        InitializeComponent();
    }

    private async void OnAddLabelClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;

        var dialog = new LabelEditDialog();
        // ShowDialog needs an owner Window; if the top level is not one, this throws instead of
        // opening the dialog.
        var window = TopLevel.GetTopLevel(this) as Window ?? throw new InvalidOperationException("Window not found");
        var result = await dialog.ShowDialog<(bool, string, string)>(window);

        if (result.Item1)
        {
            await viewModel.LabelManagerViewModel.AddLabelAsync(result.Item2, result.Item3);
            await viewModel.LabelFilterViewModel.LoadLabelsCommand.ExecuteAsync(null);
        }
    }

    private async void OnEditLabelClick(object? sender, RoutedEventArgs e)
    {
        // The label comes from the clicked button's Tag, so each row's button must be bound to its
        // Label or the click is ignored.
        if (sender is not Button button || button.Tag is not Models.Label label) return;
        if (DataContext is not MainViewModel viewModel) return;

        var dialog = new LabelEditDialog(label);
        var window = TopLevel.GetTopLevel(this) as Window ?? throw new InvalidOperationException("Window not found");
        var result = await dialog.ShowDialog<(bool, string, string)>(window);

        if (result.Item1)
        {
            await viewModel.LabelManagerViewModel.EditLabelAsync(label, result.Item2, result.Item3);
            await viewModel.LabelFilterViewModel.LoadLabelsCommand.ExecuteAsync(null);
        }
    }

    private async void OnDeleteLabelClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Models.Label label } || DataContext is not MainViewModel viewModel) return;
        await viewModel.LabelManagerViewModel.DeleteLabelCommand.ExecuteAsync(label);
        // The label bar keeps its own list, so it is reloaded after every change.
        await viewModel.LabelFilterViewModel.LoadLabelsCommand.ExecuteAsync(null);
    }

    private async void OnLabelDoubleClick(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;
        // This uses the current selection rather than the tapped item, so a double-tap with
        // nothing selected does nothing.
        var selectedLabel = viewModel.LabelManagerViewModel.SelectedLabel;
        if (selectedLabel != null)
        {
            await viewModel.LabelManagerViewModel.ViewLabelFilesCommand.ExecuteAsync(selectedLabel);
        }
    }

    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel && viewModel.SelectedFile != null)
        {
            // This opens whichever file MainViewModel holds as selected, with no check that it
            // matches the tapped row.
            viewModel.OpenFileCommand.Execute(viewModel.SelectedFile);
        }
    }
}
