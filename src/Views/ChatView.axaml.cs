/*
 * Hosts the chat page, finding a loading placeholder and a web view from the markup and hiding the
 * placeholder once the web view reports its page has loaded.
 */
using System;
using Avalonia.Controls;

namespace Talrovik.Views;

/// <summary>
/// 智能对话页面视图
/// </summary>
public partial class ChatView : UserControl
{
    private Border? _loadingPlaceholder;
    private Controls.PlatformWebView? _webView;

    public ChatView()
    {
        InitializeComponent();

        _loadingPlaceholder = this.FindControl<Border>("LoadingPlaceholder");
        _webView = this.FindControl<Controls.PlatformWebView>("WebView");

        // Either control may be missing from the markup, so each use checks for null.
        if (_webView != null)
        {
            _webView.PageLoadCompleted += OnPageLoadCompleted;
            _webView.OpenInSystemBrowserWhenShown();
        }
    }

    private void OnPageLoadCompleted(object? sender, EventArgs e)
    {
        if (_loadingPlaceholder != null)
        {
            _loadingPlaceholder.IsVisible = false;
        }
    }
}
