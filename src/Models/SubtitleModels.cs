using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Talrovik.Models;

/// <summary>
/// 字幕信息
/// </summary>
public class SubtitleInfo
{
    /// <summary>
    /// 字幕ID
    /// </summary>
    [JsonProperty("sid")]
    public string Sid { get; set; }

    /// <summary>
    /// 字幕标题
    /// </summary>
    [JsonProperty("title")]
    public string Title { get; set; }

    /// <summary>
    /// 语言
    /// </summary>
    [JsonProperty("language")]
    public string Language { get; set; }

    /// <summary>
    /// 下载URL
    /// </summary>
    [JsonProperty("url")]
    public string Url { get; set; }

    /// <summary>
    /// 文件ID
    /// </summary>
    [JsonProperty("file_id")]
    public string FileId { get; set; }

    /// <summary>
    /// 115 pickcode
    /// </summary>
    [JsonProperty("pick_code")]
    public string PickCode { get; set; }

    /// <summary>
    /// SHA1
    /// </summary>
    [JsonProperty("sha1")]
    public string Sha1 { get; set; }

    /// <summary>
    /// 文件名
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// 格式 (srt, ass, vtt 等)
    /// </summary>
    [JsonProperty("format")]
    public string Format { get; set; }

    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName => $"{Title ?? Name ?? "未知"}" + 
        (string.IsNullOrEmpty(Language) ? "" : $" ({Language})");

    /// <summary>
    /// 本地文件路径（下载后）
    /// </summary>
    public string LocalPath { get; set; }

    /// <summary>
    /// 是否已启用
    /// </summary>
    public bool IsEnabled { get; set; } = false;

    /// <summary>
    /// 是否为外挂字幕
    /// </summary>
    public bool IsExternal { get; set; } = false;
}

/// <summary>
/// 字幕列表响应
/// </summary>
public class SubtitleListResponse
{
    /// <summary>
    /// 自动加载的字幕
    /// </summary>
    public SubtitleInfo AutoloadSubtitle { get; set; }

    /// <summary>
    /// 所有可用字幕
    /// </summary>
    public List<SubtitleInfo> Subtitles { get; set; } = new();
}

/// <summary>
/// 字幕条目（SRT格式）
/// </summary>
public class SubtitleItem
{
    /// <summary>
    /// 开始时间（秒）
    /// </summary>
    public double Start { get; set; }

    /// <summary>
    /// 结束时间（秒）
    /// </summary>
    public double End { get; set; }

    /// <summary>
    /// 字幕内容
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// The parameterless constructor leaves Content as an empty string and both times at 0.
    /// </summary>
    public SubtitleItem() { }

    /// <summary>
    /// Start and End are not checked against each other, so the caller must keep End &gt;= Start.
    /// </summary>
    public SubtitleItem(double start, double end, string content)
    {
        Start = start;
        End = end;
        Content = content;
    }
}

/// <summary>
/// 播放进度
/// </summary>
public class PlaybackProgress
{
    /// <summary>
    /// 文件唯一标识（SHA1或pick_code）
    /// </summary>
    public string FileIdentifier { get; set; } = string.Empty;

    /// <summary>
    /// 已播放秒数
    /// </summary>
    public double Position { get; set; }

    /// <summary>
    /// 总时长（秒）
    /// </summary>
    public double Duration { get; set; }

    /// <summary>
    /// 最后播放时间
    /// </summary>
    public DateTime LastPlayedTime { get; set; }

    /// <summary>
    /// 播放完成百分比
    /// </summary>
    public double PercentComplete => Duration > 0 ? (Position / Duration) * 100 : 0;
}
