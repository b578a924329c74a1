/*
 * Loads the view's markup, finds the placeholder border and web view by name, and hides the
 * placeholder when the web view raises its page-load-completed event.
 */
using System;
using Avalonia.Controls;
using Talrovik.Controls;

namespace Talrovik.Views;

public partial class SocialView : UserControl
{
    private Border? _loadingPlaceholder;
    private PlatformWebView? _webView;

    public SocialView()
    {
        InitializeComponent();

        // 获取控件引用
        _loadingPlaceholder = this.FindControl<Border>("LoadingPlaceholder");
        _webView = this.FindControl<PlatformWebView>("WebView");

        // If no web view is found, nothing ever hides the placeholder, so it stays visible.
        if (_webView != null)
        {
            _webView.PageLoadCompleted += OnPageLoadCompleted;
            _webView.OpenInSystemBrowserWhenShown();
        }
    }

    private void OnPageLoadCompleted(object? sender, EventArgs e)
    {
        // 页面加载完成后隐藏加载占位符
        if (_loadingPlaceholder != null)
        {
            _loadingPlaceholder.IsVisible = false;
        }
    }

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
