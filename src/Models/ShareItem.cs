using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Models;

/// <summary>
/// 我的分享项
/// </summary>
public partial class ShareItem : ObservableObject
{
    public string ShareCode { get; set; } = string.Empty;
    public string ShareUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }

    public int FileCategory { get; set; }

    public int ShareState { get; set; }

    /// <summary>
    /// 服务器返回的状态文字，为空时按 ShareState 显示
    /// </summary>
    public string ShareStateText { get; set; } = string.Empty;

    public DateTime CreateTime { get; set; }

    /// <summary>
    /// 永久有效时为 DateTime.MaxValue
    /// </summary>
    public DateTime ExpireTime { get; set; }

    [ObservableProperty]
    private string _receiveCode = string.Empty;

    public int ReceivedCount { get; set; }

    /// <summary>
    /// 接收人数限制，0 表示不限
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiveCountText))]
    private int _receiveUserLimit;

    [ObservableProperty]
    private bool _autoRenewal;

    /// <summary>
    /// 分享时长（天）
    /// </summary>
    [ObservableProperty]
    private int _shareDuration;

    /// <summary>
    /// 免登录下载
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SkipLoginText))]
    [NotifyPropertyChangedFor(nameof(TrafficStats))]
    private bool _skipLoginDown;

    /// <summary>
    /// 免登录下载流量
    /// </summary>
    public string SkipLoginFlow { get; set; } = string.Empty;

    /// <summary>
    /// 指定访问用户ID，空表示任何人可访问
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisitorCountText))]
    [NotifyPropertyChangedFor(nameof(AccessLimitText))]
    private List<string> _accessUserList = new();

    public bool IsActive => ShareState == 1 && ExpireTime > DateTime.Now;

    public string StatusText => !string.IsNullOrEmpty(ShareStateText) ? ShareStateText
        : ShareState == 1 && ExpireTime <= DateTime.Now ? "已过期" : StateText(ShareState);

    /// <summary>
    /// The service's share state as text (1 is a live share, whatever its expiry).
    /// </summary>
    public static string StateText(int state)
    {
        return state switch
        {
            0 => "已取消",
            1 => "正常",
            2 => "版权违规",
            3 => "色情违规",
            4 => "已取消",
            5 => "已删除",
            6 => "暴恐涉政",
            7 => "已过期",
            8 => "审核中",
            _ => "未知状态"
        };
    }

    /// <summary>
    /// 状态颜色(#RRGGBB格式)
    /// </summary>
    public string StatusColor => IsActive ? "#52C41A" : ShareState == 8 ? "#FAAD14" : "#999999";

    public string SkipLoginText => SkipLoginDown ? "已开启" : "未开启";

    public string TrafficStats => SkipLoginDown && !string.IsNullOrEmpty(SkipLoginFlow) ? SkipLoginFlow : "-";

    public string ReceiveCountText => ReceiveUserLimit > 0 ? $"{ReceivedCount}/{ReceiveUserLimit}" : ReceivedCount.ToString();

    public string VisitorCountText => AccessUserList is { Count: > 0 } ? AccessUserList.Count.ToString() : "不限";

    public string AccessLimitText => AccessUserList is { Count: > 0 } ? $"仅 {AccessUserList.Count} 个指定用户" : "不限制";

    public string CreateTimeFormatted => CreateTime.ToString("yyyy-MM-dd HH:mm");

    public string FormattedSize => SizeFormatter.Format(FileSize);

    public string FileTypeIcon => new FileNode { FileName = FileName }.FileTypeIcon;
}

/// <summary>
/// 文件大小显示
/// </summary>
internal static class SizeFormatter
{
    /// <summary>
    /// As the file list shows sizes (1536 gives "1.5 KB"); zero or less gives "-".
    /// </summary>
    public static string Format(long bytes) => bytes <= 0 ? "-" : FileNode.FormatFileSize(bytes);
}
