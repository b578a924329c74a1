using System.Collections.Generic;
using Avalonia.Input;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 系统快捷键服务接口
    /// </summary>
    public interface IGlobalHotkeyService
    {
        /// <summary>
        /// 是否支持系统级快捷键
        /// </summary>
        bool IsSupported { get; }

        /// <summary>
        /// 注册快捷键
        /// </summary>
        /// <param name="hotkeyId">快捷键唯一标识</param>
        /// <param name="modifiers">修饰键（Alt、Ctrl、Shift、Win）</param>
        /// <param name="key">按键</param>
        /// <param name="callback">回调函数</param>
        /// <param name="description">快捷键描述</param>
        /// <returns>是否注册成功</returns>
        bool RegisterHotkey(string hotkeyId, HotkeyModifiers modifiers, Key key, System.Action callback, string description = "");

        /// <summary>
        /// 取消注册快捷键
        /// </summary>
        /// <param name="hotkeyId">快捷键唯一标识</param>
        /// <returns>是否取消成功</returns>
        bool UnregisterHotkey(string hotkeyId);

        /// <summary>
        /// 取消所有已注册的快捷键
        /// </summary>
        void UnregisterAll();

        /// <summary>
        /// 获取已注册的快捷键列表
        /// </summary>
        IReadOnlyList<HotkeyDefinition> GetRegisteredHotkeys();

        /// <summary>
        /// 启用快捷键（未启用时不处理按键事件）
        /// </summary>
        bool EnableHotkey(string hotkeyId);

        /// <summary>
        /// 禁用快捷键
        /// </summary>
        bool DisableHotkey(string hotkeyId);
    }

    /// <summary>
    /// 快捷键修饰键
    /// </summary>
    [System.Flags]
    public enum HotkeyModifiers
    {
        /// <summary>
        /// These are flags, so they combine bitwise. For example, Control | Shift gives 6.
        /// </summary>
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }

    /// <summary>
    /// 已注册的快捷键
    /// </summary>
    public class HotkeyDefinition
    {
        public string Id { get; set; } = string.Empty;
        public HotkeyModifiers Modifiers { get; set; }
        public Key Key { get; set; }
        public System.Action Callback { get; set; } = null!;
        public string Description { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
    }
}
