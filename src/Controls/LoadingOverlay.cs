/*
 * Shows a loading overlay driven by a view model that the control creates as its own DataContext.
 * Show, Hide and UpdateMessage only forward to it, and its generated observable properties notify
 * bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Controls;

/// <summary>
/// 全局加载覆盖层控件
/// </summary>
public partial class LoadingOverlay : UserControl
{
    public LoadingOverlay()
    {
        InitializeComponent();
        DataContext = new LoadingOverlayViewModel();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// ViewModel
    /// </summary>
    public LoadingOverlayViewModel? ViewModel => DataContext as LoadingOverlayViewModel;

    /// <summary>
    /// 显示加载提示
    /// </summary>
    public void Show(string message = "加载中...")
    {
        // If DataContext has been replaced by something other than a LoadingOverlayViewModel,
        // ViewModel is null and these calls do nothing.
        ViewModel?.Show(message);
    }

    /// <summary>
    /// 隐藏加载提示
    /// </summary>
    public void Hide()
    {
        ViewModel?.Hide();
    }

    /// <summary>
    /// 更新提示文本
    /// </summary>
    public void UpdateMessage(string message)
    {
        ViewModel?.UpdateMessage(message);
    }
}

/// <summary>
/// 加载覆盖层 ViewModel
/// </summary>
public partial class LoadingOverlayViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string _message = "加载中...";

    /// <summary>
    /// Message is set before IsVisible, so the overlay appears with the new text already in place.
    /// </summary>
    public void Show(string message = "加载中...")
    {
        Message = message;
        IsLoading = true;
        IsVisible = true;
    }

    public void Hide()
    {
        IsVisible = false;
        IsLoading = false;
    }

    public void UpdateMessage(string message)
    {
        Message = message;
    }
}
