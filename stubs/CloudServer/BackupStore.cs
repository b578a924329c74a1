// Stand-in cloud server: each user's backup records, phone-backup lists (albums, contacts, text
// messages, chat files, bookmarks) and count of auto-backup logs; BackupRoutes answers from them. The
// backup folder (sys_dir 70) and the files backed up into it live in the user's FilesStore tree;
// BackupFolders names each user's backup folder there.
namespace CloudServer;

public sealed class BackupRecord
{
    public string RecordId { get; set; } = "";
    public int BackupType { get; set; }
    public long Size { get; set; }
    public int Count { get; set; }
    public string DeviceName { get; set; } = "";
    public bool IsAuto { get; set; }
    public string Content { get; set; } = "";
    public long Created { get; set; }
}

/// <summary>One entry of a phone-backup list; Category is photos, contacts, sms, wechat or bookmarks.</summary>
public sealed class BackupItem
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>A contact's phone, a message's text, a chat file's type, a bookmark's address.</summary>
    public string Detail { get; set; } = "";
    public int Count { get; set; }
    public long Size { get; set; }
    public long Time { get; set; }
}

public sealed partial class StoreData
{
    public Dictionary<string, List<BackupRecord>> BackupRecords { get; set; } = new();
    public Dictionary<string, List<BackupItem>> BackupItems { get; set; } = new();
    public Dictionary<string, string> BackupFolders { get; set; } = new();
    public Dictionary<string, int> AutoSyncLogs { get; set; } = new();
}
