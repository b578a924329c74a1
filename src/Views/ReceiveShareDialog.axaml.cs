/*
 * Avalonia window that binds its view model, gives it this window as owner, and closes when the
 * view model raises ReceiveCompleted.
 */
using Avalonia.Controls;
using Talrovik.ViewModels;

namespace Talrovik.Views;

/// <summary>
/// 转存分享文件对话框
/// </summary>
public partial class ReceiveShareDialog : Window
{
    public ReceiveShareDialog()
    {
        InitializeComponent();
    }
    
    public ReceiveShareDialog(ReceiveShareDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.SetOwnerWindow(this);
        viewModel.ReceiveCompleted += OnReceiveCompleted;
    }
    
    private void OnReceiveCompleted(object? sender, bool success)
    {
        // The success flag becomes the result returned to whoever awaited ShowDialog.
        Close(success);
    }
}
