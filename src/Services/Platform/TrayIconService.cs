using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Talrovik.Views;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 系统托盘图标服务（Avalonia TrayIcon + NativeMenu）
    /// </summary>
    public class TrayIconService : ITrayIconService, IDisposable
    {
        private readonly IUploadService _uploadService;
        private readonly ITransferService _transferService;
        private readonly INotificationService _notificationService;
        private TrayIcon? _trayIcon;
        private DragDropUploadWindow? _dropWindow;

        public TrayIconService(IUploadService uploadService, ITransferService transferService, INotificationService notificationService)
        {
            _uploadService = uploadService;
            _transferService = transferService;
            _notificationService = notificationService;
        }

        public void Show()
        {
            // 延后到当前 UI 工作之后执行，此时主窗口已创建并可取得其图标
            Dispatcher.UIThread.Post(() =>
            {
                var trayIcon = EnsureTrayIcon();
                trayIcon.Icon ??= FindWindowIcon();
                trayIcon.IsVisible = true;
            });
        }

        public void Hide()
        {
            RunOnUiThread(() =>
            {
                if (_trayIcon != null) _trayIcon.IsVisible = false;
            });
        }

        public void UpdateIcon(string iconPath)
        {
            RunOnUiThread(() =>
            {
                // 支持 avares:// 资源和本地文件路径
                EnsureTrayIcon().Icon = iconPath.StartsWith("avares://", StringComparison.OrdinalIgnoreCase)
                    ? new WindowIcon(AssetLoader.Open(new Uri(iconPath)))
                    : new WindowIcon(iconPath);
            });
        }

        public void UpdateTooltip(string tooltip)
        {
            RunOnUiThread(() => EnsureTrayIcon().ToolTipText = tooltip);
        }

        public void SetMenu(List<TrayMenuItem> items)
        {
            RunOnUiThread(() =>
            {
                var menu = new NativeMenu();
                foreach (var item in items)
                {
                    var menuItem = new NativeMenuItem(item.Text);
                    var action = item.Action;
                    menuItem.Click += (s, e) => action?.Invoke();
                    menu.Items.Add(menuItem);
                }
                EnsureTrayIcon().Menu = menu;
            });
        }

        public void ShowNotification(string title, string message, NotificationType notificationType = NotificationType.Info)
        {
            // Linux 托盘没有气球提示，使用桌面通知（libnotify 的 notify-send）
            try
            {
                var psi = new ProcessStartInfo("notify-send") { UseShellExecute = false };
                psi.ArgumentList.Add($"--urgency={(notificationType == NotificationType.Error ? "critical" : "normal")}");
                psi.ArgumentList.Add(title);
                psi.ArgumentList.Add(message);
                Process.Start(psi)?.Dispose();
            }
            catch (Exception)
            {
                // 没有 notify-send 时退回应用内通知
                _notificationService.Show($"{title}: {message}", notificationType);
            }
        }

        /// <summary>
        /// 托盘图标本身不接收拖放，显示“拖拽至此上传”悬浮窗
        /// </summary>
        public void EnableDragDrop()
        {
            RunOnUiThread(() =>
            {
                if (_dropWindow == null)
                {
                    _dropWindow = new DragDropUploadWindow(_uploadService, _transferService, _notificationService)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    _dropWindow.Closed += (s, e) => _dropWindow = null;
                }
                _dropWindow.Show();
                _dropWindow.Activate();
            });
        }

        public void DisableDragDrop()
        {
            RunOnUiThread(() => _dropWindow?.Hide());
        }

        private TrayIcon EnsureTrayIcon()
        {
            if (_trayIcon != null) return _trayIcon;

            _trayIcon = new TrayIcon { Icon = FindWindowIcon(), IsVisible = false };

            if (Application.Current != null)
            {
                var icons = TrayIcon.GetIcons(Application.Current) ?? new TrayIcons();
                icons.Add(_trayIcon);
                TrayIcon.SetIcons(Application.Current, icons);
            }
            return _trayIcon;
        }

        /// <summary>
        /// 默认使用主窗口（或任一窗口）的图标
        /// </summary>
        private static WindowIcon? FindWindowIcon()
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                return null;
            return desktop.MainWindow?.Icon ?? desktop.Windows.FirstOrDefault(w => w.Icon != null)?.Icon;
        }

        private static void RunOnUiThread(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess())
                action();
            else
                Dispatcher.UIThread.Post(action);
        }

        public void Dispose()
        {
            RunOnUiThread(() =>
            {
                _dropWindow?.Close();
                if (_trayIcon != null)
                {
                    if (Application.Current != null)
                    {
                        TrayIcon.GetIcons(Application.Current)?.Remove(_trayIcon);
                    }
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
            });
        }
    }
}
