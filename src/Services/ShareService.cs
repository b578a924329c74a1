using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 分享列表响应
/// </summary>
public class ShareListResponse
{
    /// <summary>
    /// Shares start as an empty list, so an empty page needs no null check.
    /// </summary>
    public List<ShareItem> Shares { get; set; } = new();
    public int TotalCount { get; set; }
    /// <summary>
    /// Offset and Limit describe the page that was requested, while TotalCount covers all shares.
    /// </summary>
    public int Offset { get; set; }
    public int Limit { get; set; }
}

/// <summary>
/// 分享预检查结果
/// </summary>
public class SharePreCheckResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, so a check with no warnings can be iterated directly.
    /// </summary>
    public List<string> WarningFiles { get; set; } = new();
}

/// <summary>
/// 分享详情
/// </summary>
public class ShareDetail
{
    /// <summary>
    /// Both members start non-null, so a detail that was only partly filled can still be read.
    /// </summary>
    public ShareItem ShareInfo { get; set; } = new();
    public List<FileNode> FileList { get; set; } = new();
}

/// <summary>
/// 访问用户
/// </summary>
public class AccessUser
{
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Avatar { get; set; } = string.Empty;
    public DateTime AccessTime { get; set; }
}
