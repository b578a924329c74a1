/*
 * Shows an upload failure summary and its log in a dialog, lets the user copy both to the
 * clipboard under a timestamped header, and closes on request. ShowAsync builds the dialog with a
 * view model as DataContext, and the copy handler reads that view model back.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;

namespace Talrovik.Views;

public partial class UploadErrorLogDialog : Window
{
    public UploadErrorLogDialog()
    {
        InitializeComponent();
    }

    public UploadErrorLogDialog(string fileName, string errorMessage, string logContent) : this()
    {
        DataContext = new UploadErrorLogViewModel
        {
            ErrorSummary = $"文件: {fileName}\n错误: {errorMessage}",
            LogContent = logContent
        };
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is UploadErrorLogViewModel vm)
        {
            // If the window has no top level or clipboard, nothing is copied and the button gives
            // no feedback.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                var fullText = $"========== rennevan 上传错误日志 ==========\n" +
                              $"时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                              $"{vm.ErrorSummary}\n\n" +
                              $"========== 详细日志 ==========\n" +
                              $"{vm.LogContent}";
                              
                await clipboard.SetTextAsync(fullText);
                
                // 显示复制成功提示
                if (sender is Button btn)
                {
                    // The button text changes only after the clipboard write finishes, then is
                    // restored 1500 ms later.
                    var originalContent = btn.Content;
                    btn.Content = "✅ 已复制!";
                    await Task.Delay(1500);
                    btn.Content = originalContent;
                }
            }
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// 显示错误日志对话框
    /// </summary>
    public static async Task ShowAsync(Window? owner, string fileName, string errorMessage, string logContent)
    {
        var dialog = new UploadErrorLogDialog(fileName, errorMessage, logContent);
        if (owner != null)
        {
            // With an owner the dialog is modal, and ShowAsync completes only when it closes.
            await dialog.ShowDialog(owner);
        }
        else
        {
            // Without an owner, Show returns at once, so ShowAsync completes while the window is
            // still open.
            dialog.Show();
        }
    }

    public class UploadErrorLogViewModel
    {
        public string ErrorSummary { get; set; } = "";
        public string LogContent { get; set; } = "";
    }
}
