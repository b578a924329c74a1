using System;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 剪切板监控服务接口
    /// </summary>
    public interface IClipboardMonitorService
    {
        /// <summary>
        /// 剪切板内容变化事件
        /// </summary>
        event EventHandler<ClipboardChangedEventArgs>? ClipboardChanged;

        /// <summary>
        /// 检测到链接事件
        /// </summary>
        event EventHandler<LinkDetectedEventArgs>? LinkDetected;

        /// <summary>
        /// 开始监控
        /// </summary>
        void Start();

        /// <summary>
        /// 停止监控
        /// </summary>
        void Stop();

        /// <summary>
        /// 是否正在监控
        /// </summary>
        bool IsMonitoring { get; }

        /// <summary>
        /// 设置监控间隔（毫秒）
        /// </summary>
        int MonitorInterval { get; set; }

        /// <summary>
        /// 获取当前剪切板文本
        /// </summary>
        string? GetCurrentText();

        /// <summary>
        /// 设置剪切板文本
        /// </summary>
        void SetText(string text);

        /// <summary>
        /// 清空剪切板
        /// </summary>
        void Clear();
    }

    /// <summary>
    /// 剪切板内容变化事件参数
    /// </summary>
    public class ClipboardChangedEventArgs : EventArgs
    {
        public string Text { get; }

        public ClipboardChangedEventArgs(string text)
        {
            Text = text;
        }
    }
}
