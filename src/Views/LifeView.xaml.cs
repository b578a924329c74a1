/*
 * Hides a loading placeholder once the embedded platform web view finishes loading a page; both
 * controls are looked up by name from the markup.
 */
using System;
using Avalonia.Controls;

namespace Talrovik.Views;

public partial class LifeView : UserControl
{
    private Border? _loadingPlaceholder;
    private Controls.PlatformWebView? _webView;

    public LifeView()
    {
        InitializeComponent();

        // These lookups need InitializeComponent to have run first, and either may return null, so
        // every later use checks before touching the control.
        _loadingPlaceholder = this.FindControl<Border>("LoadingPlaceholder");
        _webView = this.FindControl<Controls.PlatformWebView>("WebView");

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
