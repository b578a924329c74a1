/*
 * Shows a diary entry's HTML in an embedded web view and lets the view model switch it between
 * read-only and editable. The constructor subscribes to three view-model events. Loaded HTML is
 * wrapped in a styled page and loaded into the view. Edit-mode changes run a script that toggles
 * contentEditable on the diary-body element. Content requests read that element's innerHTML back
 * through a script. A per-window cancellation source gates the handlers, and OnClosed cancels it
 * and removes the subscriptions.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using Talrovik.ViewModels;
using Talrovik.Services;
using Talrovik.Controls;

namespace Talrovik.Views;

public partial class DiaryDetailWindow : Window
{
    /// <summary>
    /// Found by name in InitializeComponent; when it is null, every method that touches the page
    /// returns early.
    /// </summary>
    private PlatformWebView? _contentWebView;
    private DiaryDetailViewModel? _viewModel;
    /// <summary>
    /// Only the view-model constructor creates this; with the parameterless constructor it stays
    /// null, and the handlers' null-conditional checks then count as not cancelled.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DiaryDetailWindow()
    {
        InitializeComponent();
    }
    
    public DiaryDetailWindow(DiaryDetailViewModel viewModel) : this()
    {
        DataContext = viewModel;
        _viewModel = viewModel;
        _cts = new CancellationTokenSource();
        
        // 订阅 ViewModel 事件
        viewModel.HtmlContentLoaded += OnHtmlContentLoaded;
        viewModel.EditModeChanged += OnEditModeChanged;
        viewModel.RequestGetHtmlContent += OnRequestGetHtmlContent;
        
        // 窗口加载完成后执行初始化
        Opened += OnDialogOpened;
    }
    
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        _contentWebView = this.FindControl<PlatformWebView>("ContentWebView");
    }
    
    /// <summary>
    /// After a fixed 100 ms wait, loads any HTML the view model already holds, covering content
    /// that was set before this window subscribed to HtmlContentLoaded.
    /// </summary>
    private async void OnDialogOpened(object? sender, EventArgs e)
    {
        // 等待 WebView 初始化完成
        await Task.Delay(100);
        
        // 如果已有 HTML 内容，加载到 WebView
        if (_viewModel?.HtmlContent != null)
        {
            OnHtmlContentLoaded(_viewModel.HtmlContent);
        }
    }
    
    private void OnHtmlContentLoaded(string htmlContent)
    {
        if (_cts?.Token.IsCancellationRequested == true)
            return;
            
        // Passes the current edit mode so the first page already has the matching editable markup.
        LoadHtmlToWebView(htmlContent, _viewModel?.IsEditing ?? false);
    }

    private void OnEditModeChanged(bool isEditing)
    {
        // The edit mode can't be applied without a page, and it is skipped once the window has
        // been closed.
        if (_contentWebView == null || _cts?.Token.IsCancellationRequested == true)
            return;
            
        // 设置可编辑状态
        var script = isEditing 
            ? "document.getElementById('diary-body').contentEditable = 'true'; document.getElementById('diary-body').focus(); document.getElementById('diary-body').style.border = '1px solid #2196F3'; document.getElementById('diary-body').style.borderRadius = '4px'; document.getElementById('diary-body').style.minHeight = '200px';"
            : "document.getElementById('diary-body').contentEditable = 'false'; document.getElementById('diary-body').style.border = 'none';";
        
        // Fire-and-forget: the returned task and its result are not awaited.
        ExecuteJavaScriptAsync(script);
    }

    private async Task<string?> OnRequestGetHtmlContent()
    {
        if (_contentWebView == null)
            return null;
            
        try
        {
            var result = await ExecuteJavaScriptAsync("document.getElementById('diary-body').innerHTML");
            
            // An empty result or the literal text null gives null; otherwise the text is parsed as
            // a JSON string literal, e.g. "\"<p>hi</p>\"" becomes <p>hi</p>.
            if (string.IsNullOrEmpty(result) || result == "null")
                return null;
                
            return JsonSerializer.Deserialize<string>(result);
        }
        catch (Exception)
        {
            // Any failure, including text that is not a JSON string, returns null instead of
            // throwing to the view model.
            return null;
        }
    }
    
    private async Task<string> ExecuteJavaScriptAsync(string script)
    {
        if (_contentWebView == null)
        {
            // The completed await only keeps this branch inside the async method; the caller gets
            // an empty string.
            await Task.CompletedTask;
            return string.Empty;
        }
        
        // 使用 PlatformWebView 执行 JavaScript
        return await _contentWebView.ExecuteScriptAsync(script);
    }

    private void LoadHtmlToWebView(string bodyHtml, bool editable)
    {
        if (_contentWebView == null)
            return;
            
        // Uses the same border, radius and minimum height as the edit script, so a page loaded in
        // edit mode looks like one switched to edit mode later.
        var editableAttr = editable ? "contenteditable=\"true\" style=\"border: 1px solid #2196F3; border-radius: 4px; min-height: 200px;\"" : "";
        
        // Braces are doubled because this is an interpolated string. The body HTML goes inside
        // diary-body as is, and a null or empty body shows a grey italic placeholder paragraph
        // instead.
        var fullHtml = $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <style>
        * {{
            margin: 0;
            padding: 0;
            box-sizing: border-box;
        }}
        body {{
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Microsoft YaHei', Roboto, 'Helvetica Neue', Arial, sans-serif;
            font-size: 14px;
            line-height: 1.8;
            color: #333;
            padding: 16px 20px;
            background-color: transparent;
            word-wrap: break-word;
            overflow-wrap: break-word;
        }}
        #diary-body {{
            outline: none;
            padding: 8px;
        }}
        #diary-body:focus {{
            outline: none;
        }}
        img {{
            max-width: 100%;
            height: auto;
            border-radius: 4px;
            margin: 8px 0;
        }}
        a {{
            color: #2196F3;
            text-decoration: none;
        }}
        a:hover {{
            text-decoration: underline;
        }}
        p {{
            margin-bottom: 12px;
        }}
        pre, code {{
            background-color: #f5f5f5;
            border-radius: 4px;
            padding: 2px 6px;
            font-family: 'Consolas', 'Monaco', monospace;
            font-size: 13px;
        }}
        pre {{
            padding: 12px;
            overflow-x: auto;
        }}
        blockquote {{
            border-left: 4px solid #2196F3;
            padding-left: 16px;
            margin: 12px 0;
            color: #666;
        }}
        ul, ol {{
            padding-left: 24px;
            margin-bottom: 12px;
        }}
        li {{
            margin-bottom: 4px;
        }}
        h1, h2, h3, h4, h5, h6 {{
            margin-top: 16px;
            margin-bottom: 8px;
            font-weight: 600;
        }}
        .empty-hint {{
            color: #999;
            font-style: italic;
        }}
    </style>
</head>
<body>
    <div id=""diary-body"" {editableAttr}>{(string.IsNullOrEmpty(bodyHtml) ? "<p class=\"empty-hint\">暂无内容</p>" : bodyHtml)}</div>
</body>
</html>";

        _contentWebView.LoadHtmlContent(fullHtml);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // 取消所有异步操作
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        
        // 取消事件订阅
        if (_viewModel != null)
        {
            // Unsubscribing stops the view model from holding this window and from calling into it
            // after close.
            _viewModel.HtmlContentLoaded -= OnHtmlContentLoaded;
            _viewModel.EditModeChanged -= OnEditModeChanged;
            _viewModel.RequestGetHtmlContent -= OnRequestGetHtmlContent;
        }
        base.OnClosed(e);
    }
}
