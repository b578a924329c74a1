using Newtonsoft.Json;
using System;

namespace Talrovik.Models;

/// <summary>
/// 视频架关联文件排序选项
/// </summary>
public enum VideoShelfSortOption
{
    /// <summary>
    /// NameAsc is the default, matching the service's default of file name ascending.
    /// </summary>
    NameAsc,
    NameDesc,
    SizeAsc,
    SizeDesc,
    TimeDesc,
    TimeAsc
}

/// <summary>
/// 视频架详情视图模式
/// </summary>
public enum VideoShelfViewMode
{
    /// <summary>
    /// Member names are parsed from the ConverterParameter strings "List" and "Grid".
    /// </summary>
    List,
    Grid
}

/// <summary>
/// 视频架详情标签页
/// </summary>
public enum VideoShelfDetailTab
{
    Overview,
    Files
}

/// <summary>
/// 视频架关联文件模型
/// </summary>
public class VideoShelfRelatedFile
{
    [JsonProperty("file_id")]
    public string FileId { get; set; } = string.Empty;

    [JsonProperty("file_name")]
    public string FileName { get; set; } = string.Empty;

    [JsonProperty("pick_code")]
    public string PickCode { get; set; } = string.Empty;

    [JsonProperty("file_size")]
    public string? FileSize { get; set; }

    /// <summary>
    /// 1 marks a video file.
    /// </summary>
    [JsonProperty("iv")]
    public int? Iv { get; set; }

    /// <summary>
    /// 时长（秒）
    /// </summary>
    [JsonProperty("play_long")]
    public int? PlayLong { get; set; }

    [JsonProperty("thumb")]
    public string? ThumbUrl { get; set; }

    /// <summary>
    /// Same scaling as VideoShelfItem: a size that is not a whole number is shown as sent.
    /// </summary>
    public string FormattedFileSize => new VideoShelfItem { FileSizeString = FileSize }.FormattedFileSize;

    /// <summary>
    /// Same rules as an audio file's duration: missing or non-positive gives an empty string, so
    /// the view hides it.
    /// </summary>
    public string FormattedDuration => new AudioFileData { PlayLong = PlayLong }.FormattedDuration;
}
