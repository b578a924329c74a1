/*
 * Plain result types that ShareService fills from share replies: ShareInfo from GetShareInfoAsync
 * and CheckReceiveShareAsync, ReceiveResult from ReceiveShareAsync, ReceiveItem from
 * GetReceiveListAsync, and SkipLoginResult from SetSkipLoginDownloadAsync.
 */
using System;
using Newtonsoft.Json.Linq;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 分享信息
/// </summary>
public class ShareInfo
{
    public string ShareCode { get; set; } = string.Empty;
    public string ShareTitle { get; set; } = string.Empty;
    public string ShareUrl { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public int FileCategory { get; set; }
    public int ShareState { get; set; }
    /// <summary>
    /// The only string here without a default; GetShareInfoAsync leaves it null when the reply has
    /// no receive_code.
    /// </summary>
    public string ReceiveCode { get; set; }
    public int ReceiveCount { get; set; }
    /// <summary>
    /// ShareService sets DateTime.MaxValue here when the reply gives no positive expiry time, and
    /// always in CheckReceiveShareAsync.
    /// </summary>
    public DateTime ExpireTime { get; set; }
    public bool RequireReceiveCode { get; set; }
    public string ShareDuration { get; set; } = string.Empty;
}

/// <summary>
/// 接收结果
/// </summary>
public class ReceiveResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string TargetFolderId { get; set; } = string.Empty;
    public string ReceiveTitle { get; set; } = string.Empty;
    public int ReceivedFileCount { get; set; }
    public int ReceivedFolderCount { get; set; }
    public long ReceiveSize { get; set; }
}

/// <summary>
/// 收件箱记录
/// </summary>
public class ReceiveItem
{
    public string ReceiveId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ShareCode { get; set; } = string.Empty;
    public string FromUser { get; set; } = string.Empty;
    public DateTime ReceiveTime { get; set; }
}

/// <summary>
/// 免登录状态结果
/// </summary>
public class SkipLoginResult
{
    public bool SkipState { get; set; }
    public long SkipQuota { get; set; }
    public long UsedQuota { get; set; }
}
