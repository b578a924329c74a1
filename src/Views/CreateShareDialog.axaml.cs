/*
 * Avalonia window that loads its XAML layout, binds an optional view model, and closes with
 * whatever result that view model's close request passes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Talrovik.ViewModels;
using Serilog;

namespace Talrovik.Views;

/// <summary>
/// 创建分享对话框
/// </summary>
public partial class CreateShareDialog : Window
{
    public CreateShareDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the layout before the view model becomes the DataContext.
    /// </summary>
    public CreateShareDialog(CreateShareDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        
        // 订阅关闭请求
        viewModel.RequestClose += (result) => Close(result);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
