/*
 * Data holders for file listings, family-share details, offline-task pages, folder statistics,
 * keyboard shortcuts, notifications, quota and per-operation timing. Most members are plain
 * properties. Some values are derived on read, such as the folder counts from the collected lists,
 * the remaining quota and the average duration, while ShortcutInfo builds its display text once in
 * its constructor. List properties start as empty lists, so callers can add to them without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using Talrovik.Models;

namespace Talrovik.Services
{
/// <summary>
/// 文件列表响应
/// </summary>
public class FileListResponse
{
    public int TotalCount { get; set; }
    /// <summary>
    /// Initialized to an empty list, so an empty listing has a Files.Count of 0 rather than a null
    /// list.
    /// </summary>
    public List<FileNode> Files { get; set; } = new();
    public int Offset { get; set; }
    public int Limit { get; set; }
}

/// <summary>
/// 家庭共享详情响应
/// </summary>
public class FamilyShareDetail
{
    /// <summary>
    /// Both members start as new instances, so a freshly created detail never holds null for
    /// ShareInfo or FileList.
    /// </summary>
    public FamilyShareItem ShareInfo { get; set; } = new();
    public List<FileNode> FileList { get; set; } = new();
}

    /// <summary>
    /// 离线任务列表响应
    /// </summary>
    public class OfflineTaskListResponse
    {
        public int TotalCount { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public List<OfflineTask> Tasks { get; set; } = new();
    }
}

namespace Talrovik.Services
{
/// <summary>
/// 文件夹结构统计
/// </summary>
public class FolderStructure
{
    /// <summary>
    /// TotalSize is stored, not computed, so it stays 0 unless the code that fills AllFiles also
    /// adds the sizes into it.
    /// </summary>
    public long TotalSize { get; set; }
    /// <summary>
    /// The counts follow the lists on every read; adding three files to AllFiles makes
    /// TotalFileCount 3 with no separate update.
    /// </summary>
    public int TotalFileCount => AllFiles.Count;
    public int TotalDirectoryCount => AllDirectories.Count;
    public List<FileNode> AllFiles { get; set; } = new();
    public List<FileNode> AllDirectories { get; set; } = new();
    public string RootFolderId { get; set; } = string.Empty;
}

    /// <summary>
    /// 快捷键信息
    /// </summary>
    public class ShortcutInfo
    {
        public ShortcutAction Action { get; set; }
        public string Title { get; set; } = string.Empty;
        public string DisplayString { get; set; } = string.Empty;
        public Key Key { get; set; }
        public KeyModifiers Modifiers { get; set; }
        /// <summary>
        /// The constructor does not assign ToolTip, so it is null until set, even though the type
        /// is declared non-nullable.
        /// </summary>
        public string ToolTip { get; set; }

        public ShortcutInfo(ShortcutAction action, Key key, KeyModifiers modifiers, string title)
        {
            Action = action;
            Key = key;
            Modifiers = modifiers;
            Title = title;
            // Computed once here; changing Key or Modifiers later leaves DisplayString showing the
            // original combination.
            DisplayString = GetDisplayString(key, modifiers);
        }

        /// <summary>
        /// Modifiers are emitted in a fixed Ctrl, Alt, Shift order before the key and joined with
        /// +; e.g. Control|Shift with Key.S gives "Ctrl+Shift+S". Modifier flags other than these
        /// three are not shown.
        /// </summary>
        private static string GetDisplayString(Key key, KeyModifiers modifiers)
        {
            var parts = new List<string>();
            if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
            
            // Named keys get short labels or arrow glyphs; any other key uses its enum name in
            // upper case, so Key.D1 becomes "D1".
            var keyName = key switch
            {
                Key.Enter => "Enter",
                Key.Escape => "Esc",
                Key.Delete => "Del",
                Key.Back => "Backspace",
                Key.Space => "Space",
                Key.Tab => "Tab",
                Key.Up => "↑",
                Key.Down => "↓",
                Key.Left => "←",
                Key.Right => "→",
                Key.F1 => "F1",
                Key.F2 => "F2",
                Key.F3 => "F3",
                Key.F4 => "F4",
                Key.F5 => "F5",
                Key.F6 => "F6",
                Key.F7 => "F7",
                Key.F8 => "F8",
                Key.F9 => "F9",
                Key.F10 => "F10",
                Key.F11 => "F11",
                Key.F12 => "F12",
                _ => key.ToString().ToUpper()
            };
            parts.Add(keyName);
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// 通知消息
    /// </summary>
    public class NotificationMessage
    {
        public string Message { get; set; } = string.Empty;
        public NotificationType Type { get; set; }
        /// <summary>
        /// The initializer is overwritten by the constructor, whose own default is also 3.0, so
        /// both paths give 3 seconds unless a duration is passed.
        /// </summary>
        public double Duration { get; set; } = 3.0; // 秒
        public DateTime Timestamp { get; set; }

        public NotificationMessage(string message, NotificationType type, double duration = 3.0)
        {
            Message = message;
            Type = type;
            Duration = duration;
            // Stamped with local time at construction, not UTC.
            Timestamp = DateTime.Now;
        }
    }

    /// <summary>
    /// 配额信息
    /// </summary>
    public class QuotaInfo
    {
        public string PackageName { get; set; } = string.Empty;
        /// <summary>
        /// RemainQuota subtracts UsedQuota from TotalQuota with no clamping, so a used value of 120
        /// against a total of 100 reports -20.
        /// </summary>
        public long TotalQuota { get; set; }
        public long UsedQuota { get; set; }
        public bool IsVip { get; set; }
        
        /// <summary>
        /// 剩余配额
        /// </summary>
        public long RemainQuota => TotalQuota - UsedQuota;
    }

    /// <summary>
    /// 性能统计
    /// </summary>
    public class PerformanceStats
    {
        /// <summary>
        /// 操作名称
        /// </summary>
        public string OperationName { get; set; } = string.Empty;

        /// <summary>
        /// 调用次数
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// 总耗时（毫秒）
        /// </summary>
        public long TotalDurationMs { get; set; }

        /// <summary>
        /// 平均耗时（毫秒）
        /// </summary>
        public double AverageDurationMs => Count > 0 ? (double)TotalDurationMs / Count : 0;

        /// <summary>
        /// 最小耗时（毫秒）
        /// </summary>
        public long MinDurationMs { get; set; } = long.MaxValue;

        /// <summary>
        /// 最大耗时（毫秒）
        /// </summary>
        public long MaxDurationMs { get; set; }

        /// <summary>
        /// 错误次数
        /// </summary>
        public long ErrorCount { get; set; }

        /// <summary>
        /// 最后执行时间
        /// </summary>
        public DateTime? LastExecutionTime { get; set; }

        /// <summary>
        /// 最后错误时间
        /// </summary>
        public DateTime? LastErrorTime { get; set; }

        /// <summary>
        /// 最后错误信息
        /// </summary>
        public string? LastErrorMessage { get; set; }
    }
}
