using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrovik.Models;

/// <summary>
/// 家庭共享列表分类
/// </summary>
public enum FamilyShareTabType
{
    All,     // 全部共享
    Others,  // 他人共享
    Mine     // 我共享的
}

/// <summary>
/// 家庭共享归属
/// </summary>
public enum FamilyShareType
{
    Others,  // 他人共享给我
    Mine     // 我共享的
}

/// <summary>
/// 家庭共享项
/// </summary>
public class FamilyShareItem
{
    public string ShareID { get; set; } = string.Empty;
    public string ShareUID { get; set; } = string.Empty;
    public string ShareFID { get; set; } = string.Empty;
    public int ShareState { get; set; }
    public string ShareUserName { get; set; } = string.Empty;

    /// <summary>
    /// 加入时间（Unix 秒）
    /// </summary>
    public long JoinTime { get; set; }

    public string FileName { get; set; } = string.Empty;
    public string PickCode { get; set; } = string.Empty;

    /// <summary>
    /// "file" 表示文件，其余按文件夹处理
    /// </summary>
    public string FileType { get; set; } = "file";

    public FamilyShareType ShareType { get; set; }
    public int FileCount { get; set; }
    public long TotalSize { get; set; }

    public string FileCountText => $"{FileCount} 个";

    public string FormattedSize => SizeFormatter.Format(TotalSize);

    public string FormattedJoinTime => JoinTime > 0
        ? DateTimeOffset.FromUnixTimeSeconds(JoinTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
        : "-";

    public string FileTypeIcon => new FileNode { FileName = FileName, IsDirectory = FileType != "file" }.FileTypeIcon;
}

/// <summary>
/// 家庭共享信息（/usershare/shareinfo）
/// </summary>
public class FamilyShareDetail
{
    public string ShareID { get; set; } = string.Empty;
    public string ShareUID { get; set; } = string.Empty;
    public string ShareFID { get; set; } = string.Empty;

    /// <summary>
    /// 创建时间（Unix 秒）
    /// </summary>
    public long ShareCTime { get; set; }

    public string FileName { get; set; } = string.Empty;
    public int FileCount { get; set; }

    /// <summary>
    /// 文件数量上限，0 表示不限
    /// </summary>
    public int ShareCountLimit { get; set; }

    public string FormattedCreateTime => ShareCTime > 0
        ? DateTimeOffset.FromUnixTimeSeconds(ShareCTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
        : "-";

    public string FileCountText => ShareCountLimit > 0 ? $"{FileCount} / {ShareCountLimit}" : $"{FileCount} 个文件";

    /// <summary>
    /// 文件数占上限的百分比（0-100），无上限时为 0
    /// </summary>
    public double UsagePercentage => ShareCountLimit > 0 ? Math.Min(100d, FileCount * 100d / ShareCountLimit) : 0d;

    public string FormattedUsagePercentage => $"{UsagePercentage:0.#}%";
}

/// <summary>
/// 家庭共享列表响应
/// </summary>
public class FamilyShareListResponse
{
    public List<FamilyShareItem> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
    public bool HasMore { get; set; }
}

/// <summary>
/// 家庭共享成员
/// </summary>
public class FamilyShareMember
{
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// 头像URL
    /// </summary>
    public string Face { get; set; } = string.Empty;

    /// <summary>
    /// 角色：1 创建者，其余为成员
    /// </summary>
    public int UserRole { get; set; }

    /// <summary>
    /// 权限：1 预览，2 上传，4 下载，8 复制
    /// </summary>
    public List<int> UserPrivi { get; set; } = new();

    /// <summary>
    /// 通知设置，1 为开启
    /// </summary>
    public int Notice { get; set; }

    /// <summary>
    /// 加入时间（Unix 秒）
    /// </summary>
    public long JoinTime { get; set; }

    public int UploadCount { get; set; }
    public int DownloadCount { get; set; }
    public bool IsOnline { get; set; }

    public bool IsCreator => UserRole == 1;

    public string RoleText => IsCreator ? "创建者" : "成员";

    public bool NoticeEnabled => Notice == 1;

    public string OnlineStatusText => IsOnline ? "在线" : "离线";

    public string PermissionText
    {
        get
        {
            var names = UserPrivi.Distinct().OrderBy(p => p).Select(p => p switch
            {
                1 => "预览",
                2 => "上传",
                4 => "下载",
                8 => "复制",
                _ => p.ToString()
            }).ToList();
            return names.Count > 0 ? string.Join("、", names) : "无";
        }
    }
}

/// <summary>
/// 家庭共享动态
/// </summary>
public class FamilyShareActivity
{
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Face { get; set; } = string.Empty;
    public int ActionType { get; set; }
    public string ActionDetail { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// 动态时间（Unix 秒）
    /// </summary>
    public long ActionTime { get; set; }

    public string FullDescription => $"{UserName} {ActionDetail}".Trim();

    public string FormattedTime => ActionTime > 0
        ? DateTimeOffset.FromUnixTimeSeconds(ActionTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
        : "-";

    /// <summary>
    /// 相对时间，例如"5分钟前"；超过30天显示日期
    /// </summary>
    public string RelativeTimeText
    {
        get
        {
            if (ActionTime <= 0) return "-";
            var time = DateTimeOffset.FromUnixTimeSeconds(ActionTime).LocalDateTime;
            var span = DateTime.Now - time;
            if (span.TotalMinutes < 1) return "刚刚";
            if (span.TotalHours < 1) return $"{(int)span.TotalMinutes}分钟前";
            if (span.TotalDays < 1) return $"{(int)span.TotalHours}小时前";
            if (span.TotalDays < 30) return $"{(int)span.TotalDays}天前";
            return time.ToString("yyyy-MM-dd");
        }
    }
}

/// <summary>
/// 家庭共享邀请
/// </summary>
public class FamilyShareInvite
{
    public string InviteId { get; set; } = string.Empty;
    public string ShareId { get; set; } = string.Empty;
    public string InviteCode { get; set; } = string.Empty;
    public string InviteUrl { get; set; } = string.Empty;
    public string QrCodeUrl { get; set; } = string.Empty;

    /// <summary>
    /// 过期时间（Unix 秒），0 表示永久有效
    /// </summary>
    public long ExpireTime { get; set; }

    public long CreateTime { get; set; }

    /// <summary>
    /// 最大使用次数，0 表示不限
    /// </summary>
    public int MaxUseCount { get; set; }

    public int UsedCount { get; set; }
    public int DefaultPermission { get; set; }

    public bool IsExpired => ExpireTime > 0 && DateTimeOffset.FromUnixTimeSeconds(ExpireTime) <= DateTimeOffset.Now;

    public bool IsValid => !IsExpired && (MaxUseCount == 0 || UsedCount < MaxUseCount);

    public string StatusText => IsExpired ? "已过期" : IsValid ? "有效" : "已用完";

    public string FormattedExpireTime => ExpireTime > 0
        ? DateTimeOffset.FromUnixTimeSeconds(ExpireTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
        : "永久有效";

    public string UseCountText => MaxUseCount > 0 ? $"{UsedCount}/{MaxUseCount}" : $"{UsedCount}/不限";
}

/// <summary>
/// 邀请链接信息
/// </summary>
public class FamilyShareInviteInfo
{
    public string InviteCode { get; set; } = string.Empty;
    public string InviteUrl { get; set; } = string.Empty;
    public string ShareId { get; set; } = string.Empty;
    public string ShareFid { get; set; } = string.Empty;
    public string ShareName { get; set; } = string.Empty;
}

/// <summary>
/// 家庭共享统计
/// </summary>
public class FamilyShareStatistics
{
    public long TotalSpace { get; set; }
    public long UsedSpace { get; set; }
    public int MemberCount { get; set; }
    public int TotalFileCount { get; set; }
    public int TotalFolderCount { get; set; }
    public int TodayUploadCount { get; set; }
    public int TodayDownloadCount { get; set; }

    public string SpaceUsageText => $"{SizeFormatter.Format(UsedSpace)} / {SizeFormatter.Format(TotalSpace)}";
}
