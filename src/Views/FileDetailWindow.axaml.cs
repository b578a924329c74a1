using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Talrovik.Views;

/// <summary>
/// 文件详情窗口，DataContext 由调用方设为 FileDetailViewModel
/// </summary>
public partial class FileDetailWindow : Window
{
    public FileDetailWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
