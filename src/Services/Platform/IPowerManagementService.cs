using System;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 电源管理服务接口
    /// </summary>
    public interface IPowerManagementService
    {
        /// <summary>
        /// 阻止系统睡眠（在长时间操作期间调用）
        /// </summary>
        /// <param name="reason">阻止睡眠的原因</param>
        /// <returns>是否成功</returns>
        bool PreventSleep(string reason);

        /// <summary>
        /// 允许系统睡眠（操作完成后调用）
        /// </summary>
        bool AllowSleep();

        /// <summary>
        /// 当前是否正在阻止睡眠
        /// </summary>
        bool IsPreventingSleep { get; }

        /// <summary>
        /// 是否支持电源管理
        /// </summary>
        bool IsSupported { get; }
        
        /// <summary>
        /// 电源状态变化事件
        /// </summary>
        event EventHandler<PowerModeChangedEventArgs>? PowerModeChanged;
        
        /// <summary>
        /// 开始监控电源状态
        /// </summary>
        void StartMonitoring();
        
        /// <summary>
        /// 停止监控电源状态
        /// </summary>
        void StopMonitoring();
    }
    
    /// <summary>
    /// 电源状态变化事件参数
    /// </summary>
    public class PowerModeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// This is set only by the constructor, so the mode cannot change after the event is
        /// raised.
        /// </summary>
        public PowerModeChange Mode { get; }
        
        /// <summary>
        /// The mode passed in is either Suspend, before sleep, or Resume, after waking.
        /// </summary>
        public PowerModeChangedEventArgs(PowerModeChange mode)
        {
            Mode = mode;
        }
    }
    
    /// <summary>
    /// 电源模式
    /// </summary>
    public enum PowerModeChange
    {
        /// <summary>
        /// 系统即将睡眠/休眠
        /// </summary>
        Suspend,
        
        /// <summary>
        /// 系统从睡眠/休眠恢复
        /// </summary>
        Resume
    }
}
