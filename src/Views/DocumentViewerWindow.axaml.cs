/*
 * Shows a document in a window whose DocumentViewerViewModel comes from DataContext, turning key
 * presses and button clicks into view-model commands. Font-size keys act only in Text mode, while
 * Ctrl/Meta+S downloads and Escape or Ctrl/Meta+W closes. In WebPreview mode, F5, Refresh and Open
 * in Browser all hand the view model's PreviewUrl to the operating system's browser launcher.
 * Opening the window posts a delayed layout pass for web previews, and closing it disposes the
 * view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Talrovik.ViewModels;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Talrovik.Views;

public partial class DocumentViewerWindow : Window
{
    /// <summary>
    /// Null whenever DataContext is missing or of another type, so every handler checks it first.
    /// </summary>
    public DocumentViewerViewModel? ViewModel => DataContext as DocumentViewerViewModel;

    public DocumentViewerWindow()
    {
        InitializeComponent();
        // Without an embedded web view the preview page opens in the system browser.
        this.FindControl<Talrovik.Controls.PlatformWebView>("DocumentWebView")?.OpenInSystemBrowserWhenShown();

        this.KeyDown += OnKeyDown;
    }

    /// <summary>
    /// 处理键盘快捷键
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // With no view model the key is left unhandled, because e.Handled is never set.
        if (ViewModel == null) return;

        
        // Starts as true so that every matched case marks the key handled, even font-size or F5
        // cases whose mode check blocks the command; only the fall-through paths reset it.
        bool handled = true;
        bool isCtrlPressed = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool isMetaPressed = e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        switch (e.Key)
        {
            case Key.OemPlus:
            case Key.Add:
            // This guarded case comes before the plain D0 case, so Shift+0 enlarges the font and
            // only an unshifted 0 resets it.
            case Key.D0 when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                if (ViewModel.ViewerMode == DocumentViewerViewModel.DocumentViewerMode.Text)
                {
                    ViewModel.IncreaseFontSizeCommand.Execute(null);
                }
                break;
            case Key.D0:
                if (ViewModel.ViewerMode == DocumentViewerViewModel.DocumentViewerMode.Text)
                {
                    ViewModel.ResetFontSizeCommand.Execute(null);
                }
                break;
            case Key.OemMinus:
            case Key.Subtract:
                if (ViewModel.ViewerMode == DocumentViewerViewModel.DocumentViewerMode.Text)
                {
                    ViewModel.DecreaseFontSizeCommand.Execute(null);
                }
                break;
            case Key.S:
                // Either modifier triggers the download, and a bare S stays unhandled so it can
                // reach other controls.
                if (isCtrlPressed || isMetaPressed)
                {
                    ViewModel.DownloadDocumentCommand.Execute(null);
                }
                else
                {
                    handled = false;
                }
                break;
            case Key.Escape:
                // Closing leads to OnClosing, which disposes the view model.
                this.Close();
                break;
            case Key.W:
                if (isCtrlPressed || isMetaPressed)
                {
                    this.Close();
                }
                else
                {
                    handled = false;
                }
                break;
            case Key.F5:
                if (ViewModel.ViewerMode == DocumentViewerViewModel.DocumentViewerMode.WebPreview)
                {
                    
                    // Refresh here means launching the preview URL again externally; outside
                    // WebPreview the key is still swallowed.
                    OpenPreviewUrlInBrowser();
                }
                break;
            default:
                handled = false;
                break;
        }

        e.Handled = handled;
    }

    /// <summary>
    /// 预览模式下刷新按钮点击
    /// </summary>
    private void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        OpenPreviewUrlInBrowser();
    }

    /// <summary>
    /// 在默认浏览器中打开按钮点击
    /// </summary>
    private void OnOpenInBrowserClicked(object? sender, RoutedEventArgs e)
    {
        OpenPreviewUrlInBrowser();
    }

    /// <summary>
    /// 在系统默认浏览器中打开预览链接
    /// </summary>
    private void OpenPreviewUrlInBrowser()
    {
        // A null and an empty URL both return silently.
        if (ViewModel?.PreviewUrl == null || string.IsNullOrEmpty(ViewModel.PreviewUrl))
        {
            return;
        }

        // Launch failures rethrown below are dropped here, so a missing browser or launcher does
        // not escape the key or click handler.
        try
        {
            OpenUrlInSystemBrowser(ViewModel.PreviewUrl);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 在系统浏览器中打开URL
    /// </summary>
    private void OpenUrlInSystemBrowser(string url)
    {
        try
        {
            // Windows hands the URL to the shell's default handler, macOS passes it to open and
            // Linux to xdg-open. ArgumentList keeps the URL as one argument without manual
            // quoting, and any other platform launches nothing.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                var startInfo = new ProcessStartInfo("open");
                startInfo.ArgumentList.Add(url);
                Process.Start(startInfo);
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                var startInfo = new ProcessStartInfo("xdg-open");
                startInfo.ArgumentList.Add(url);
                Process.Start(startInfo);
            }
        }
        catch (Exception)
        {
            // Rethrows unchanged; OpenPreviewUrlInBrowser is the place that absorbs the exception.
            throw;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        
        
        // Loaded priority defers the check until after loading work has run, and the extra 100 ms
        // delay comes before forcing a layout pass for a web preview that has a URL.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (ViewModel?.ViewerMode == DocumentViewerViewModel.DocumentViewerMode.WebPreview && 
                !string.IsNullOrEmpty(ViewModel.PreviewUrl))
            {
                
                await System.Threading.Tasks.Task.Delay(100);

                this.UpdateLayout();
            }
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Runs after base.OnClosing has raised the Closing event.
        ViewModel?.Dispose();
    }
}
