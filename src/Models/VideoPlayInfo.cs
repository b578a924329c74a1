using Newtonsoft.Json;
using System.Collections.Generic;

namespace Talrovik.Models;

/// <summary>
/// 视频播放信息
/// </summary>
public class VideoPlayInfo
{
    /// <summary>
    /// 状态
    /// </summary>
    [JsonProperty("state")]
    public bool State { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    [JsonProperty("error")]
    public string? Error { get; set; }

    /// <summary>
    /// 错误代码
    /// </summary>
    [JsonProperty("errno")]
    public int Errno { get; set; }

    /// <summary>
    /// 内嵌播放器支持
    /// </summary>
    [JsonProperty("inlay_power")]
    public int InlayPower { get; set; }

    /// <summary>
    /// 文件ID
    /// </summary>
    [JsonProperty("file_id")]
    public string? FileId { get; set; }

    /// <summary>
    /// 父目录ID
    /// </summary>
    [JsonProperty("parent_id")]
    public string? ParentId { get; set; }

    /// <summary>
    /// 文件名
    /// </summary>
    [JsonProperty("file_name")]
    public string? FileName { get; set; }

    /// <summary>
    /// 文件大小
    /// </summary>
    [JsonProperty("file_size")]
    public string? FileSize { get; set; }

    /// <summary>
    /// SHA1哈希值
    /// </summary>
    [JsonProperty("file_sha1")]
    public string? FileSha1 { get; set; }

    /// <summary>
    /// 文件类型
    /// </summary>
    [JsonProperty("file_type")]
    public string? FileType { get; set; }

    /// <summary>
    /// 播放时长
    /// </summary>
    [JsonProperty("play_long")]
    public string? PlayLong { get; set; }

    /// <summary>
    /// 是否自定义
    /// </summary>
    [JsonProperty("user_def")]
    public string? UserDef { get; set; }

    /// <summary>
    /// 用户旋转
    /// </summary>
    [JsonProperty("user_rotate")]
    public int UserRotate { get; set; }

    /// <summary>
    /// 用户反转
    /// </summary>
    [JsonProperty("user_turn")]
    public int UserTurn { get; set; }

    /// <summary>
    /// 视频播放URL
    /// </summary>
    [JsonProperty("video_url")]
    public string? VideoUrl { get; set; }

    /// <summary>
    /// 下载URL
    /// </summary>
    [JsonProperty("download_url")]
    public object? DownloadUrl { get; set; }

    /// <summary>
    /// 可用清晰度列表
    /// </summary>
    [JsonProperty("definition_list")]
    public Dictionary<string, string>? DefinitionList { get; set; }

    /// <summary>
    /// 新的清晰度列表(包含实际URL)
    /// </summary>
    [JsonProperty("definition_list_new")]
    public List<DefinitionInfo>? DefinitionListNew { get; set; }

    /// <summary>
    /// 清晰度URL映射
    /// </summary>
    public Dictionary<string, string>? VideoUrlByDefinition { get; set; }

    /// <summary>
    /// 多音轨列表
    /// </summary>
    [JsonProperty("multitrack_list")]
    public List<MultitrackInfo>? MultitrackList { get; set; }

    /// <summary>
    /// 文件状态
    /// </summary>
    [JsonProperty("file_status")]
    public int FileStatus { get; set; }

    /// <summary>
    /// 排队URL
    /// </summary>
    [JsonProperty("queue_url")]
    public string? QueueUrl { get; set; }

    /// <summary>
    /// 视频封面URL
    /// </summary>
    [JsonProperty("thumb_url")]
    public string? ThumbUrl { get; set; }

    /// <summary>
    /// 视频宽度
    /// </summary>
    [JsonProperty("width")]
    public string? Width { get; set; }

    /// <summary>
    /// 视频高度
    /// </summary>
    [JsonProperty("height")]
    public string? Height { get; set; }

    /// <summary>
    /// 播放Token
    /// </summary>
    [JsonProperty("token")]
    public string? Token { get; set; }

    /// <summary>
    /// Token过期时间(时间戳)
    /// </summary>
    [JsonProperty("token_time")]
    public long? TokenTime { get; set; }

    /// <summary>
    /// 用户ID
    /// </summary>
    [JsonProperty("user_id")]
    public string? UserId { get; set; }

    /// <summary>
    /// Pick Code
    /// </summary>
    [JsonProperty("pick_code")]
    public string? PickCode { get; set; }

    /// <summary>
    /// SHA1哈希值
    /// </summary>
    [JsonProperty("sha1")]
    public string? Sha1 { get; set; }
}

/// <summary>
/// 视频清晰度信息
/// </summary>
public class DefinitionInfo
{
    /// <summary>
    /// 视频URL
    /// </summary>
    [JsonProperty("video_url")]
    public string? VideoUrl { get; set; }

    /// <summary>
    /// URL
    /// </summary>
    [JsonProperty("url")]
    public string? Url { get; set; }

    /// <summary>
    /// 播放Token
    /// </summary>
    [JsonProperty("token")]
    public string? Token { get; set; }

    /// <summary>
    /// Token过期时间
    /// </summary>
    [JsonProperty("token_time")]
    public string? TokenTime { get; set; }

    /// <summary>
    /// 清晰度值
    /// </summary>
    public int Definition { get; set; }

    /// <summary>
    /// 清晰度名称
    /// </summary>
    public string? DefinitionName { get; set; }
}

/// <summary>
/// 多音轨信息
/// </summary>
public class MultitrackInfo
{
    /// <summary>
    /// 标题
    /// </summary>
    [JsonProperty("title")]
    public string? Title { get; set; }

    /// <summary>
    /// 是否选中
    /// </summary>
    [JsonProperty("is_selected")]
    public string? IsSelected { get; set; }

    /// <summary>
    /// 是否为当前选中
    /// </summary>
    public bool IsCurrentSelected => IsSelected == "1";
}
