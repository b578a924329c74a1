/*
 * Maps key presses to shortcut actions through two dictionaries kept side by side: one from action
 * to its shortcut, one from a key-and-modifier string to its shortcut. Construction registers a
 * built-in table, and the settings constructor then replaces the combinations of any action named
 * in the stored KeyboardShortcuts setting. HandleKeyDown masks the modifiers, looks up the
 * combination string and raises ShortcutTriggered with the action. An action can own several
 * combinations while the action map keeps one entry for it, so the key map can hold more entries
 * than the action map.
 */
using System;
using System.Collections.Generic;
using Avalonia.Input;

namespace Talrovik.Services;

/// <summary>
/// 快捷键服务实现
/// </summary>
public class KeyboardShortcutService : IKeyboardShortcutService
{
    /// <summary>
    /// Holds one shortcut per action, the last one registered; for Refresh that is Ctrl+R, not F5.
    /// </summary>
    private readonly Dictionary<ShortcutAction, ShortcutInfo> _shortcutsByAction;
    /// <summary>
    /// Keyed by GetKeyComboString and holds every bound combination, so both F5 and Ctrl+R lead to
    /// Refresh.
    /// </summary>
    private readonly Dictionary<string, ShortcutInfo> _shortcutsByKey;

    public event EventHandler<ShortcutAction> ShortcutTriggered;
    /// <summary>
    /// When false, HandleKeyDown reports every key as unhandled without raising the event;
    /// IsRegistered ignores this flag.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public KeyboardShortcutService()
    {
        _shortcutsByAction = new Dictionary<ShortcutAction, ShortcutInfo>();
        _shortcutsByKey = new Dictionary<string, ShortcutInfo>();

        // 注册默认快捷键
        RegisterDefaultShortcuts();
    }

    /// <summary>
    /// The defaults, then the shortcuts changed in the settings (action name and key combination,
    /// such as "Ctrl+J"), each of which replaces every default combination of its action.
    /// </summary>
    public KeyboardShortcutService(ISettingsService settingsService) : this()
    {
        // Blocks until the stored setting is read; a null result is treated as an empty set of
        // changes.
        var changed = Task.Run(() => settingsService.GetSettingAsync<Dictionary<string, string>>("KeyboardShortcuts")).Result;
        foreach (var (name, combo) in changed ?? new())
        {
            // Names must match a ShortcutAction member case-sensitively, since Enum.TryParse is
            // called without ignoreCase; names that match none are skipped.
            if (!Enum.TryParse<ShortcutAction>(name, out var action))
            {
                continue;
            }
            // The title is taken from the action's current registration before anything is
            // removed, falling back to the setting name.
            var title = GetShortcut(action)?.Title ?? name;
            // Every combination bound to this action is removed first, so a setting for Search
            // drops both Ctrl+F and the OemQuestion key before the new combination is bound.
            // ToList materializes the keys because the dictionary is modified inside the loop.
            foreach (var key in _shortcutsByKey.Where(s => s.Value.Action == action).Select(s => s.Key).ToList())
            {
                _shortcutsByKey.Remove(key);
            }
            // Avalonia's KeyGesture parses text such as Ctrl+J into the key and modifiers that are
            // registered.
            var gesture = KeyGesture.Parse(combo);
            RegisterShortcut(new ShortcutInfo(action, gesture.Key, gesture.KeyModifiers, title));
        }
    }

    /// <summary>
    /// 注册默认快捷键
    /// </summary>
    public void RegisterDefaultShortcuts()
    {
        // Order matters: for an action listed twice, the later entry is the one the action map
        // keeps and GetDisplayString shows.
        var defaultShortcuts = new List<ShortcutInfo>
        {
            // 文件操作
            new ShortcutInfo(ShortcutAction.Open, Key.O, KeyModifiers.Control, "打开"),
            new ShortcutInfo(ShortcutAction.Delete, Key.Delete, KeyModifiers.None, "删除"),
            new ShortcutInfo(ShortcutAction.Copy, Key.C, KeyModifiers.Control, "复制"),
            new ShortcutInfo(ShortcutAction.Paste, Key.V, KeyModifiers.Control, "粘贴"),
            new ShortcutInfo(ShortcutAction.Cut, Key.X, KeyModifiers.Control, "剪切"),
            new ShortcutInfo(ShortcutAction.SelectAll, Key.A, KeyModifiers.Control, "全选"),
            new ShortcutInfo(ShortcutAction.Rename, Key.F2, KeyModifiers.None, "重命名"),
            new ShortcutInfo(ShortcutAction.ShowInfo, Key.I, KeyModifiers.Control, "显示简介"),
            new ShortcutInfo(ShortcutAction.Duplicate, Key.D, KeyModifiers.Control, "复制文件"),
            new ShortcutInfo(ShortcutAction.Star, Key.S, KeyModifiers.Control, "星标/取消星标"),

            // 导航
            new ShortcutInfo(ShortcutAction.GoBack, Key.Left, KeyModifiers.Alt, "后退"),
            new ShortcutInfo(ShortcutAction.GoForward, Key.Right, KeyModifiers.Alt, "前进"),
            new ShortcutInfo(ShortcutAction.GoToParent, Key.Up, KeyModifiers.Alt, "上级目录"),
            new ShortcutInfo(ShortcutAction.Refresh, Key.F5, KeyModifiers.None, "刷新"),
            new ShortcutInfo(ShortcutAction.Refresh, Key.R, KeyModifiers.Control, "刷新"),

            // 视图
            new ShortcutInfo(ShortcutAction.ToggleSidebar, Key.B, KeyModifiers.Control, "切换侧边栏"),
            new ShortcutInfo(ShortcutAction.Search, Key.F, KeyModifiers.Control, "搜索"),
            new ShortcutInfo(ShortcutAction.Search, Key.OemQuestion, KeyModifiers.None, "搜索"),
            new ShortcutInfo(ShortcutAction.ClearSearch, Key.Escape, KeyModifiers.None, "清除搜索"),

            // 应用
            new ShortcutInfo(ShortcutAction.NewWindow, Key.N, KeyModifiers.Control, "新建窗口"),
            new ShortcutInfo(ShortcutAction.CloseWindow, Key.W, KeyModifiers.Control, "关闭窗口"),
            new ShortcutInfo(ShortcutAction.Minimize, Key.M, KeyModifiers.Control, "最小化"),
            new ShortcutInfo(ShortcutAction.Preferences, Key.OemComma, KeyModifiers.Control, "偏好设置"),
            new ShortcutInfo(ShortcutAction.Quit, Key.F4, KeyModifiers.Alt, "退出")
        };

        foreach (var shortcut in defaultShortcuts)
        {
            RegisterShortcut(shortcut);
        }
    }

    public void RegisterShortcut(ShortcutInfo shortcut)
    {
        // A null shortcut is ignored.
        if (shortcut == null) return;

        // Re-registering an action overwrites its action entry but leaves any earlier combination
        // for it in the key map; registering a combination already bound elsewhere rebinds that
        // key while the other action's action entry stays.
        _shortcutsByAction[shortcut.Action] = shortcut;
        
        var keyString = GetKeyComboString(shortcut.Key, shortcut.Modifiers);
        _shortcutsByKey[keyString] = shortcut;
    }

    public void UnregisterShortcut(ShortcutAction action)
    {
        // Only the combination held in the action map is removed from the key map; any other
        // combination bound to the action stays.
        if (_shortcutsByAction.TryGetValue(action, out var shortcut))
        {
            _shortcutsByAction.Remove(action);
            var keyString = GetKeyComboString(shortcut.Key, shortcut.Modifiers);
            _shortcutsByKey.Remove(keyString);
        }
    }

    public void ClearAllShortcuts()
    {
        _shortcutsByAction.Clear();
        _shortcutsByKey.Clear();
    }

    public bool HandleKeyDown(Key key, KeyModifiers modifiers)
    {
        if (!Enabled) return false;

        // 过滤掉某些修饰键组合
        var validModifiers = modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift);
        
        // Modifier flags other than Control, Alt and Shift are masked off above, so Ctrl+Meta+O
        // still matches the Ctrl+O entry.
        var keyString = GetKeyComboString(key, validModifiers);
        
        if (_shortcutsByKey.TryGetValue(keyString, out var shortcut))
        {
            // Handlers run synchronously before true is returned, so the caller can then mark the
            // key event handled.
            ShortcutTriggered?.Invoke(this, shortcut.Action);
            return true;
        }

        return false;
    }

    public ShortcutInfo GetShortcut(ShortcutAction action)
    {
        return _shortcutsByAction.TryGetValue(action, out var shortcut) ? shortcut : null;
    }

    /// <summary>
    /// Returns the DisplayString of the single shortcut kept for the action, or an empty string
    /// when none is registered.
    /// </summary>
    public string GetDisplayString(ShortcutAction action)
    {
        var shortcut = GetShortcut(action);
        return shortcut?.DisplayString ?? string.Empty;
    }

    /// <summary>
    /// Applies the same modifier mask as HandleKeyDown, but answers even when Enabled is false.
    /// </summary>
    public bool IsRegistered(Key key, KeyModifiers modifiers)
    {
        var validModifiers = modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift);
        var keyString = GetKeyComboString(key, validModifiers);
        return _shortcutsByKey.ContainsKey(keyString);
    }

    /// <summary>
    /// Joins the numeric enum values with a hyphen, so each key and modifier set yields one
    /// distinct lookup string.
    /// </summary>
    private static string GetKeyComboString(Key key, KeyModifiers modifiers)
    {
        return $"{(int)key}-{(int)modifiers}";
    }
}
