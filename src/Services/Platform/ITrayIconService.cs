using System.Collections.Generic;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 系统托盘图标服务接口
    /// </summary>
    public interface ITrayIconService
    {
        /// <summary>
        /// 显示托盘图标
        /// </summary>
        void Show();

        /// <summary>
        /// 隐藏托盘图标
        /// </summary>
        void Hide();

        /// <summary>
        /// 更新托盘图标
        /// </summary>
        /// <param name="iconPath">图标路径</param>
        void UpdateIcon(string iconPath);

        /// <summary>
        /// 更新托盘提示文本
        /// </summary>
        /// <param name="tooltip">提示文本</param>
        void UpdateTooltip(string tooltip);

        /// <summary>
        /// 设置托盘菜单
        /// </summary>
        void SetMenu(List<TrayMenuItem> items);

        /// <summary>
        /// 显示气球通知
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="message">消息</param>
        /// <param name="notificationType">通知类型</param>
        void ShowNotification(string title, string message, NotificationType notificationType = NotificationType.Info);

        /// <summary>
        /// 启用拖放支持
        /// </summary>
        void EnableDragDrop();

        /// <summary>
        /// 禁用拖放支持
        /// </summary>
        void DisableDragDrop();
    }

    /// <summary>
    /// 托盘菜单项
    /// </summary>
    public class TrayMenuItem
    {
        public string Text { get; set; } = string.Empty;
        public System.Action? Action { get; set; }
    }
}
