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

        /// <summary>
        /// async void is required by the event handler signature; an exception thrown by
        /// LogoutAsync is not caught here and stops the remaining steps.
        /// </summary>
        private async void LogoutButton_Click(object? sender, RoutedEventArgs e)
        {
            var authService = App.GetService<IAuthService>();
            await authService.LogoutAsync();

            var transferService = App.GetService<ITransferService>();
            // The null-conditional call skips saving when no transfer service is resolved.
            transferService?.SaveAllTasks();

            // 关闭此窗口（先记下主窗口：关闭后 Owner 已不在）
            var owner = Owner;
            Close();

            // 打开登录窗口
            var loginWindow = App.GetService<LoginWindow>();
            loginWindow.Show();

            // 关闭主窗口
            if (owner is MainWindow mainWindow)
            {
                mainWindow.Close();
            }
        }
    }
}
