using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 快捷键服务
    /// Linux 上 Avalonia 没有系统级快捷键接口：快捷键在本应用任一窗口获得焦点时生效
    /// </summary>
    public class GlobalHotkeyService : IGlobalHotkeyService, IDisposable
    {
        private readonly Dictionary<string, HotkeyDefinition> _hotkeys = new();
        private readonly object _lock = new();
        private IDisposable? _keyDownSubscription;

        /// <summary>
        /// 不是系统级快捷键，仅应用内有效
        /// </summary>
        public bool IsSupported => false;

        public bool RegisterHotkey(string hotkeyId, HotkeyModifiers modifiers, Key key, Action callback, string description = "")
        {
            lock (_lock)
            {
                if (_hotkeys.Values.Any(h => h.Id != hotkeyId && h.Modifiers == modifiers && h.Key == key))
                    return false;

                _hotkeys[hotkeyId] = new HotkeyDefinition
                {
                    Id = hotkeyId,
                    Modifiers = modifiers,
                    Key = key,
                    Callback = callback,
                    Description = description
                };

                // 在所有窗口（TopLevel）上以隧道方式优先接收按键
                _keyDownSubscription ??= InputElement.KeyDownEvent.AddClassHandler<TopLevel>(OnKeyDown, RoutingStrategies.Tunnel);
                return true;
            }
        }

        public bool UnregisterHotkey(string hotkeyId)
        {
            lock (_lock)
            {
                return _hotkeys.Remove(hotkeyId);
            }
        }

        public void UnregisterAll()
        {
            lock (_lock)
            {
                _hotkeys.Clear();
            }
        }

        public IReadOnlyList<HotkeyDefinition> GetRegisteredHotkeys()
        {
            lock (_lock)
            {
                return _hotkeys.Values.ToList();
            }
        }

        public bool EnableHotkey(string hotkeyId) => SetEnabled(hotkeyId, true);

        public bool DisableHotkey(string hotkeyId) => SetEnabled(hotkeyId, false);

        private bool SetEnabled(string hotkeyId, bool enabled)
        {
            lock (_lock)
            {
                if (!_hotkeys.TryGetValue(hotkeyId, out var hotkey)) return false;
                hotkey.IsEnabled = enabled;
                return true;
            }
        }

        private void OnKeyDown(TopLevel sender, KeyEventArgs e)
        {
            var modifiers = ToHotkeyModifiers(e.KeyModifiers);
            HotkeyDefinition? match;
            lock (_lock)
            {
                match = _hotkeys.Values.FirstOrDefault(h => h.IsEnabled && h.Key == e.Key && h.Modifiers == modifiers);
            }

            if (match != null)
            {
                e.Handled = true;
                match.Callback();
            }
        }

        private static HotkeyModifiers ToHotkeyModifiers(KeyModifiers keyModifiers)
        {
            var result = HotkeyModifiers.None;
            if (keyModifiers.HasFlag(KeyModifiers.Alt)) result |= HotkeyModifiers.Alt;
            if (keyModifiers.HasFlag(KeyModifiers.Control)) result |= HotkeyModifiers.Control;
            if (keyModifiers.HasFlag(KeyModifiers.Shift)) result |= HotkeyModifiers.Shift;
            if (keyModifiers.HasFlag(KeyModifiers.Meta)) result |= HotkeyModifiers.Win;
            return result;
        }

        public void Dispose()
        {
            _keyDownSubscription?.Dispose();
            _keyDownSubscription = null;
        }
    }
}
