/*
 * Turns notification requests into NotificationMessage objects and broadcasts them through
 * NotificationReceived, leaving display to subscribers; with no subscriber a message is dropped.
 */
using System;

namespace Talrovik.Services
{
    /// <summary>
    /// 通知服务实现
    /// </summary>
    public class NotificationService : INotificationService
    {
        public event EventHandler<NotificationMessage>? NotificationReceived;

        /// <summary>
        /// 显示通知消息
        /// </summary>
        public void Show(string message, NotificationType type = NotificationType.Info, double duration = 3.0)
        {
            // The shorthand methods below pass their own defaults: 4.0 for info and success, 5.0
            // for warning and 6.0 for error. Only direct calls to Show use its 3.0 default.
            var notification = new NotificationMessage(message, type, duration);
            NotificationReceived?.Invoke(this, notification);
        }

        /// <summary>
        /// 显示信息通知
        /// </summary>
        public void ShowInfo(string message, double duration = 4.0)
        {
            Show(message, NotificationType.Info, duration);
        }

        /// <summary>
        /// 显示成功通知
        /// </summary>
        public void ShowSuccess(string message, double duration = 4.0)
        {
            Show(message, NotificationType.Success, duration);
        }

        /// <summary>
        /// 显示警告通知
        /// </summary>
        public void ShowWarning(string message, double duration = 5.0)
        {
            Show(message, NotificationType.Warning, duration);
        }

        /// <summary>
        /// 显示错误通知
        /// </summary>
        public void ShowError(string message, double duration = 6.0)
        {
            Show(message, NotificationType.Error, duration);
        }
    }
}
