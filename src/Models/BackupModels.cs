using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talrovik.Models;

/// <summary>
/// 本地文件备份方式
/// </summary>
public enum FileBackupType
{
    Full,        // 完整备份
    Incremental  // 增量备份
}

/// <summary>
/// 备份分类（相册、通讯录等）
/// </summary>
public partial class BackupCategory : ObservableObject
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;

    [ObservableProperty]
    private string _lastBackupInfo = string.Empty;

    [ObservableProperty]
    private int _recordCount;
}

/// <summary>
/// 云端备份列表项
/// </summary>
public class BackupListItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SubText { get; set; } = string.Empty;
    public int Count { get; set; }
    public long Size { get; set; }
    public string ThumbUrl { get; set; } = string.Empty;
    public DateTime? Time { get; set; }

    /// <summary>
    /// 有大小时显示大小，否则显示数量
    /// </summary>
    public string DetailText => Size > 0 ? SizeFormatter.Format(Size) : Count > 0 ? $"{Count} 项" : string.Empty;

    public string FormattedTime => Time?.ToString("yyyy-MM-dd HH:mm") ?? string.Empty;
}

/// <summary>
/// 备份进度
/// </summary>
public class BackupProgress
{
    public int Current { get; set; }
    public int Total { get; set; }
    public string CurrentFile { get; set; } = string.Empty;
    public FileBackupType BackupType { get; set; }
}

/// <summary>
/// 应用数据备份内容（导出为 JSON 文件）
/// </summary>
public class BackupData
{
    public DateTime CreatedAt { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public Dictionary<string, object> Settings { get; set; } = new();
    public List<string> StarredFiles { get; set; } = new();
    public Dictionary<string, int> FileRatings { get; set; } = new();
    public List<string> PinnedFiles { get; set; } = new();
    public Dictionary<string, string> FileNotes { get; set; } = new();
}

/// <summary>
/// 备份历史记录
/// </summary>
public class BackupInfo
{
    public string FilePath { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public long FileSize { get; set; }
}

/// <summary>
/// 文件夹备份元数据
/// </summary>
public class BackupMetadata
{
    /// <summary>
    /// 备份名称 -> (相对路径 -> 文件哈希)
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> FileHashes { get; set; } = new();

    /// <summary>
    /// 备份名称 -> 上次备份时间
    /// </summary>
    public Dictionary<string, DateTime> LastBackupTime { get; set; } = new();
}

/// <summary>
/// 自动备份配置
/// </summary>
public class AutoBackupConfig
{
    public bool IsEnabled { get; set; }
    public List<string> FolderPaths { get; set; } = new();
    public FileBackupType BackupType { get; set; }
    public BackupFrequency Frequency { get; set; }
    public int BackupHour { get; set; }
    public int BackupMinute { get; set; }

    /// <summary>
    /// 每周备份的星期（0 为星期日，同 System.DayOfWeek）
    /// </summary>
    public int DayOfWeek { get; set; }

    /// <summary>
    /// 每月备份的日期，超过当月天数时取月末
    /// </summary>
    public int DayOfMonth { get; set; } = 1;

    public DateTime? LastBackupTime { get; set; }
    public DateTime? NextBackupTime { get; set; }
    public int TotalBackupCount { get; set; }
}

/// <summary>
/// 自动备份统计
/// </summary>
public class AutoBackupStats
{
}

/// <summary>
/// 云端备份设备信息
/// </summary>
public class CloudBackupDevice
{
}

/// <summary>
/// 云端备份记录
/// </summary>
public class CloudBackupRecord
{
    [JsonProperty("record_id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// 创建时间，接口以 Unix 秒返回
    /// </summary>
    [JsonProperty("create_time")]
    [JsonConverter(typeof(UnixDateTimeConverter))]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 备份内容（JSON 字符串）
    /// </summary>
    [JsonProperty("record_content")]
    public string? RecordContent { get; set; }
}

/// <summary>
/// 本地与云端备份同步状态
/// </summary>
public class CloudSyncStatus
{
    public string BackupName { get; set; } = string.Empty;

    /// <summary>
    /// unknown / empty / synced / local_ahead / cloud_ahead
    /// </summary>
    public string SyncState { get; set; } = string.Empty;

    public int LocalBackupCount { get; set; }
    public int CloudBackupCount { get; set; }
    public DateTime? LocalLastBackupTime { get; set; }
    public DateTime? CloudLastBackupTime { get; set; }
    public int NeedUploadCount { get; set; }
    public int NeedDownloadCount { get; set; }
    public List<CloudBackupRecord> ConflictRecords { get; set; } = new();
}
