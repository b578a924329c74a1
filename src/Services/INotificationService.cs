using System;

namespace Talrovik.Services
{
    /// <summary>
    /// 消息通知类型
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Info is the default value, matching the default type that Show uses.
        /// </summary>
        Info,
        Success,
        Warning,
        /// <summary>
        /// The tray's ShowNotification uses this enum too.
        /// </summary>
        Error
    }

    /// <summary>
    /// 消息通知服务接口
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// 当有新消息时触发
        /// </summary>
        event EventHandler<NotificationMessage> NotificationReceived;

        /// <summary>
        /// 显示消息通知
        /// </summary>
        void Show(string message, NotificationType type = NotificationType.Info, double duration = 3.0);

        /// <summary>
        /// 显示信息通知
        /// </summary>
        void ShowInfo(string message, double duration = 3.0);

        /// <summary>
        /// 显示成功通知
        /// </summary>
        void ShowSuccess(string message, double duration = 3.0);

        /// <summary>
        /// 显示警告通知
        /// </summary>
        void ShowWarning(string message, double duration = 3.0);

        /// <summary>
        /// 显示错误通知
        /// </summary>
        void ShowError(string message, double duration = 3.0);
    }
}
