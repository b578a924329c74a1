/*
 * Represents one file entry of a cloud download task, read from snake_case JSON through the
 * JsonProperty names. JsonIgnore-marked conveniences sit on top of the raw fields. They turn
 * Unix-second timestamps into local DateTimes, scale the byte count into readable text, and
 * classify the file as video, audio or image by its extension. ToFileNode copies the entry into
 * the FileNode model used elsewhere.
 */
using System;
using Newtonsoft.Json;

namespace Talrovik.Models;

/// <summary>
/// 云下载任务文件信息模型
/// </summary>
public class UDOBFileModel
{
    [JsonProperty("file_id")]
    public string FileId { get; set; } = string.Empty;

    [JsonProperty("file_name")]
    public string FileName { get; set; } = string.Empty;

    [JsonProperty("channel_id")]
    public int ChannelId { get; set; }

    [JsonProperty("file_size")]
    public long FileSize { get; set; }

    [JsonProperty("pick_code")]
    public string PickCode { get; set; } = string.Empty;

    [JsonProperty("sha1")]
    public string Sha1 { get; set; } = string.Empty;

    [JsonProperty("is_directory")]
    public bool IsDirectory { get; set; }

    /// <summary>
    /// Seconds since the Unix epoch. The CreateTime property below turns this into a local
    /// DateTime.
    /// </summary>
    [JsonProperty("create_time")]
    public long CreateTimeUnix { get; set; }

    [JsonProperty("modify_time")]
    public long ModifyTimeUnix { get; set; }

    [JsonProperty("file_ext")]
    public string FileExtension { get; set; } = string.Empty;

    [JsonProperty("parent_id")]
    public string ParentId { get; set; } = string.Empty;

    [JsonProperty("category_id")]
    public string CategoryId { get; set; } = string.Empty;

    [JsonProperty("thumbnail")]
    public string ThumbnailUrl { get; set; } = string.Empty;
    
    [JsonProperty("duration")]
    public int Duration { get; set; }
    
    [JsonProperty("width")]
    public int Width { get; set; }
    
    [JsonProperty("height")]
    public int Height { get; set; }
    
    [JsonProperty("audio_bitrate")]
    public string AudioBitrate { get; set; } = string.Empty;
    
    [JsonProperty("video_definition")]
    public string VideoDefinition { get; set; } = string.Empty;
    
    [JsonProperty("is_cloud_extract")]
    public bool IsCloudExtract { get; set; }
    
    [JsonProperty("original_url")]
    public string OriginalUrl { get; set; } = string.Empty;
    
    /// <summary>
    /// 任务状态
    /// </summary>
    [JsonProperty("status")]
    public int Status { get; set; }
    
    /// <summary>
    /// 完成百分比
    /// </summary>
    [JsonProperty("percent_done")]
    public double PercentDone { get; set; }

    // 转换属性
    [JsonIgnore]
    public DateTime CreateTime => CreateTimeUnix > 0 
        ? DateTimeOffset.FromUnixTimeSeconds(CreateTimeUnix).LocalDateTime 
        : DateTime.MinValue;

    /// <summary>
    /// A zero or negative timestamp yields DateTime.MinValue as an "unknown" marker. Positive
    /// values are converted from UTC to the machine's local time zone.
    /// </summary>
    [JsonIgnore]
    public DateTime ModifyTime => ModifyTimeUnix > 0 
        ? DateTimeOffset.FromUnixTimeSeconds(ModifyTimeUnix).LocalDateTime 
        : DateTime.MinValue;

    [JsonIgnore]
    public string FormattedSize => FormatFileSize(FileSize);

    [JsonIgnore]
    public bool IsVideo => IsVideoFile();

    [JsonIgnore]
    public bool IsAudio => IsAudioFile();

    [JsonIgnore]
    public bool IsImage => IsImageFile();

    /// <summary>
    /// Uses the same 1024-step scaling as the task model. For example, 3221225472 bytes gives "3
    /// GB".
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        
        return $"{len:0.##} {sizes[order]}";
    }

    private bool IsVideoFile()
    {
        // Lowercasing makes the check case-insensitive, so ".MKV" counts as video. The stored
        // extension must include its leading dot, because "mp4" alone matches nothing.
        var ext = FileExtension.ToLower();
        return ext is ".mp4" or ".avi" or ".mkv" or ".mov" or ".flv" or ".wmv" or ".m4v" or ".rmvb";
    }

    private bool IsAudioFile()
    {
        var ext = FileExtension.ToLower();
        // The list is a fixed set, so formats not named here, such as ".ogg", report false for all
        // three media checks.
        return ext is ".mp3" or ".wav" or ".m4a" or ".wma" or ".aac" or ".ape" or ".flac";
    }

    private bool IsImageFile()
    {
        var ext = FileExtension.ToLower();
        return ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp";
    }

    // 转换为FileNode
    public FileNode ToFileNode()
    {
        // Passes the converted local CreateTime and ModifyTime rather than the raw Unix values.
        // ChannelId, Status and PercentDone are not carried into the FileNode.
        return new FileNode
        {
            FileId = FileId,
            FileName = FileName,
            FileSize = FileSize,
            PickCode = PickCode,
            Sha1 = Sha1,
            FileExtension = FileExtension,
            IsDirectory = IsDirectory,
            ParentId = ParentId,
            CategoryId = CategoryId,
            CreateTime = CreateTime,
            ModifyTime = ModifyTime,
            ThumbnailUrl = ThumbnailUrl,
            Duration = Duration,
            Width = Width,
            Height = Height,
            AudioBitrate = AudioBitrate,
            VideoDefinition = VideoDefinition,
            IsCloudExtract = IsCloudExtract,
            OriginalUrl = OriginalUrl
        };
    }
}
