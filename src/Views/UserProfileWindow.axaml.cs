/*
 * Logs the user out from the profile window: it signs out, saves transfer tasks, closes this
 * window, shows the login window as the app's main window, and then closes the main window that
 * owned this one.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.Services;
using System;

namespace Talrovik.Views
{
    /// <summary>
    /// 用户资料窗口 - 显示用户头像、用户名等信息
    /// </summary>
    public partial class UserProfileWindow : Window
    {
        public UserProfileWindow()
        {
            InitializeComponent();
        }

        private async void LogoutButton_Click(object? sender, RoutedEventArgs e)
        {
            var authService = App.GetService<IAuthService>();
            await authService.LogoutAsync();

            var transferService = App.GetService<ITransferService>();
            // Saving is skipped when the service lookup returns null.
            transferService?.SaveAllTasks();

            // 关闭此窗口（先记下主窗口：关闭后 Owner 已不在）
            var owner = Owner;
            Close();

            // 打开登录窗口
            var loginWindow = App.GetService<LoginWindow>();
            loginWindow.Show();
            // 登录窗口成为应用主窗口（否则主窗口关闭时只会隐藏，之后的对话框找不到可见的主窗口）
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.MainWindow = loginWindow;
            }

            // 关闭主窗口
            if (owner is MainWindow mainWindow)
            {
                // The main window is closed only when this window's owner was a MainWindow; any
                // other owner stays open.
                mainWindow.Close();
            }
        }
    }
}
