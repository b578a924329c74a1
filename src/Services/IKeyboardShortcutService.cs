using System;
using Avalonia.Input;

namespace Talrovik.Services
{
    /// <summary>
    /// 键盘快捷键服务接口
    /// </summary>
    public interface IKeyboardShortcutService
    {
        /// <summary>
        /// 快捷键被触发的事件
        /// </summary>
        event EventHandler<ShortcutAction> ShortcutTriggered;
        
        /// <summary>
        /// 启用/禁用快捷键
        /// </summary>
        bool Enabled { get; set; }
        
        /// <summary>
        /// 注册所有默认快捷键
        /// </summary>
        void RegisterDefaultShortcuts();
        
        /// <summary>
        /// 注册自定义快捷键
        /// </summary>
        void RegisterShortcut(ShortcutInfo shortcut);
        
        /// <summary>
        /// 取消注册快捷键
        /// </summary>
        void UnregisterShortcut(ShortcutAction action);
        
        /// <summary>
        /// 清除所有快捷键
        /// </summary>
        void ClearAllShortcuts();
        
        /// <summary>
        /// 处理键盘事件
        /// </summary>
        /// <returns>是否已处理</returns>
        bool HandleKeyDown(Key key, KeyModifiers modifiers);
        
        /// <summary>
        /// 获取快捷键信息
        /// </summary>
        ShortcutInfo GetShortcut(ShortcutAction action);
        
        /// <summary>
        /// 获取快捷键的显示字符串
        /// </summary>
        string GetDisplayString(ShortcutAction action);
        
        /// <summary>
        /// 检查快捷键是否已注册
        /// </summary>
        bool IsRegistered(Key key, KeyModifiers modifiers);
    }
}
