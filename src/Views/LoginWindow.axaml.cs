/*
 * Shows the login window, brings it to the front when opened, and waits up to ten seconds for the
 * view model to initialize. Closing it ends the desktop application unless MarkAsLoginSuccessClose
 * was called first.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Talrovik.ViewModels;

namespace Talrovik.Views;

/// <summary>
/// 登录窗口：扫码登录、账号登录、短信登录。
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Set by MarkAsLoginSuccessClose; it must be set before Close is called so the Closing handler
    /// skips shutdown.
    /// </summary>
    private bool _isLoginSuccessClose = false;
    /// <summary>
    /// Keeps Shutdown from being requested more than once if Closing fires again.
    /// </summary>
    private bool _isShuttingDown = false;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // 窗口显示后初始化（10秒超时）
        Opened += async (s, e) =>
        {
            // 强制激活窗口
            Activate();
            // Turning Topmost on and then off raises the window above others without leaving it
            // pinned.
            Topmost = true;
            Topmost = false;

            try
            {
                var initTask = viewModel.InitializeAsync();
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10));
                // If the delay wins, the handler stops waiting while InitializeAsync keeps
                // running.
                await Task.WhenAny(initTask, timeoutTask);
            }
            catch (Exception)
            {
            }
        };

        // 关闭窗口时退出应用；登录成功关闭时跳过 Shutdown
        Closing += (s, e) =>
        {
            if (_isLoginSuccessClose)
                return;
            if (_isShuttingDown)
                return;
            _isShuttingDown = true;

            // Under any other lifetime the window just closes without a shutdown.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        };
    }

    /// <summary>
    /// 标记关闭动作来自登录成功路径，跳过 Shutdown
    /// </summary>
    public void MarkAsLoginSuccessClose()
    {
        _isLoginSuccessClose = true;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
