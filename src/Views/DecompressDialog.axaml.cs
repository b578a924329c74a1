/*
 * Dialog window that binds a view model which loads a given archive node's file list, closes on
 * request, and intercepts double-taps on the file grid. Callers construct it, then await
 * InitializeAsync with the archive and view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Talrovik.Models;
using Talrovik.ViewModels;
using System;
using System.Threading.Tasks;

namespace Talrovik.Views;

/// <summary>
/// 云端解压对话框
/// </summary>
public partial class DecompressDialog : Window
{
    public DecompressDialog()
    {
        InitializeComponent();
        SetupEventHandlers();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void SetupEventHandlers()
    {
        // Attaching on Loaded means the handler is added only if a grid named FileListDataGrid is
        // found.
        this.Loaded += (s, e) =>
        {
            var dataGrid = this.FindControl<DataGrid>("FileListDataGrid");
            if (dataGrid != null)
            {
                dataGrid.DoubleTapped += OnDataGridDoubleTapped;
            }
        };
    }

    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Marking handled stops the double-tap from bubbling to parent controls.
        e.Handled = true;
        if (e.Source is Control control && control.DataContext is ExtractFileInfo item)
        {
            _ = item.FileCategory;
        }
    }

    /// <summary>
    /// 初始化对话框并加载文件列表
    /// </summary>
    public async Task InitializeAsync(FileNode archiveFile, DecompressDialogViewModel viewModel)
    {
        // DataContext is set before the await, so bindings already target the view model while the
        // list loads.
        DataContext = viewModel;
        await viewModel.InitializeAsync(archiveFile);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
