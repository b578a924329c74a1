using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.ViewModels;

namespace Talrovik.Views;

/// <summary>
/// 密码详情窗口
/// </summary>
public partial class PasswordDetailWindow : Window
{
    public PasswordDetailWindow()
    {
        InitializeComponent();
    }

    public PasswordDetailWindow(PasswordDetailViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
