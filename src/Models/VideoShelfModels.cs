/*
 * Defines the JSON shapes of the video shelf list, detail and related-file responses, which are
 * read with Newtonsoft.Json. It also adds a sort-option extension that turns each choice into a
 * display label and a (field, order) pair for requests. Each response wraps state, error, errno
 * and a data payload, and each list payload carries a count next to a list that starts empty.
 * VideoShelfItem adds computed properties that choose a title, build a cover URL, and format size,
 * date and file count for display. These read only the deserialized fields and hold no state of
 * their own.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Talrovik.Models;

/// <summary>
/// 排序选项扩展
/// </summary>
public static class VideoShelfSortOptionExtensions
{
    /// <summary>
    /// An enum value outside the six named options, such as a cast integer, falls back to the
    /// enum's own name through ToString.
    /// </summary>
    public static string GetDisplayName(this VideoShelfSortOption option)
    {
        return option switch
        {
            VideoShelfSortOption.NameAsc => "文件名 A-Z",
            VideoShelfSortOption.NameDesc => "文件名 Z-A",
            VideoShelfSortOption.SizeAsc => "文件大小从小到大",
            VideoShelfSortOption.SizeDesc => "文件大小从大到小",
            VideoShelfSortOption.TimeDesc => "添加时间从新到旧",
            VideoShelfSortOption.TimeAsc => "添加时间从旧到新",
            _ => option.ToString()
        };
    }

    /// <summary>
    /// In every arm the order flag is 1 for ascending and 0 for descending. Any value not named
    /// here gets the same pair as NameAsc.
    /// </summary>
    public static (string sortType, int sortOrder) GetApiParameters(this VideoShelfSortOption option)
    {
        return option switch
        {
            // 按文件名排序
            VideoShelfSortOption.NameAsc => ("file_name", 1),
            VideoShelfSortOption.NameDesc => ("file_name", 0),
            
            // 按文件大小排序
            VideoShelfSortOption.SizeAsc => ("file_size", 1),
            VideoShelfSortOption.SizeDesc => ("file_size", 0),
            
            // 按添加时间排序
            VideoShelfSortOption.TimeDesc => ("file_time", 0),
            VideoShelfSortOption.TimeAsc => ("file_time", 1),
            
            _ => ("file_name", 1)  // 默认按文件名升序
        };
    }
}

/// <summary>
/// 视频架响应模型
/// </summary>
public class VideoShelfResponse
{
    [JsonProperty("state")]
    public bool State { get; set; }
    
    [JsonProperty("error")]
    public string Error { get; set; } = string.Empty;
    
    [JsonProperty("errno")]
    public int Errno { get; set; }
    
    /// <summary>
    /// Data stays null when the response has no data field, so code that reads it has to handle
    /// null even when State is true.
    /// </summary>
    [JsonProperty("data")]
    public VideoShelfData? Data { get; set; }
}

/// <summary>
/// 视频架数据模型
/// </summary>
public class VideoShelfData
{
    [JsonProperty("count")]
    public int Count { get; set; }
    
    /// <summary>
    /// If the JSON omits list, List stays an empty list. Count is read from its own field and is
    /// not derived from List, so the two can differ.
    /// </summary>
    [JsonProperty("list")]
    public List<VideoShelfItem> List { get; set; } = new();
}

/// <summary>
/// 视频架项目模型
/// </summary>
public class VideoShelfItem
{
    [JsonProperty("id")]
    public int Id { get; set; }
    
    [JsonProperty("user_id")]
    public int UserId { get; set; }
    
    [JsonProperty("channel_id")]
    public int ChannelId { get; set; }
    
    [JsonProperty("cover")]
    public string? Cover { get; set; }
    
    [JsonProperty("cover_sha1")]
    public string? CoverSha1 { get; set; }
    
    /// <summary>
    /// This maps to CoverUrlRaw because CoverUrl is a computed property that chooses between this
    /// value and the two cover fields.
    /// </summary>
    [JsonProperty("cover_url")]
    public string? CoverUrlRaw { get; set; }
    
    [JsonProperty("created_time")]
    public int CreatedTime { get; set; }
    
    /// <summary>
    /// These fields are nullable, unlike CreatedTime, which reads as 0 when the field is missing.
    /// </summary>
    [JsonProperty("updated_time")]
    public int? UpdatedTime { get; set; }
    
    [JsonProperty("visited_time")]
    public int? VisitedTime { get; set; }
    
    [JsonProperty("parent_id")]
    public int? ParentId { get; set; }
    
    [JsonProperty("files_count")]
    public int? FilesCount { get; set; }
    
    [JsonProperty("is_collection")]
    public int? IsCollection { get; set; }
    
    // 文件属性
    [JsonProperty("file_name")]
    public string? FileName { get; set; }
    
    [JsonProperty("file_id")]
    public string? FileId { get; set; }
    
    /// <summary>
    /// The size arrives as a string and is kept raw here. FormattedFileSize does the parsing.
    /// </summary>
    [JsonProperty("file_size")]
    public string? FileSizeString { get; set; }
    
    [JsonProperty("file_type")]
    public int? FileType { get; set; }
    
    [JsonProperty("pick_code")]
    public string? PickCode { get; set; }
    
    // 观看记录相关
    [JsonProperty("watched_time")]
    public int? WatchedTime { get; set; }
    
    [JsonProperty("is_mark")]
    public int? IsMark { get; set; }
    
    // 视频信息
    [JsonProperty("vdi")]
    public int? Vdi { get; set; }
    
    // 基本信息
    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;
    
    [JsonProperty("genre")]
    public string? Genre { get; set; }
    
    [JsonProperty("country")]
    public string? Country { get; set; }
    
    [JsonProperty("language")]
    public string? Language { get; set; }
    
    [JsonProperty("release_date")]
    public string? ReleaseDate { get; set; }
    
    [JsonProperty("release_year")]
    public int? ReleaseYear { get; set; }
    
    [JsonProperty("duration")]
    public int? Duration { get; set; }
    
    [JsonProperty("episodes")]
    public int? Episodes { get; set; }
    
    [JsonProperty("season")]
    public int? Season { get; set; }
    
    [JsonProperty("director")]
    public string? Director { get; set; }
    
    [JsonProperty("cast")]
    public string? Cast { get; set; }
    
    [JsonProperty("synopsis")]
    public string? Synopsis { get; set; }
    
    [JsonProperty("tags")]
    public List<string>? Tags { get; set; }
    
    [JsonProperty("ratings")]
    public List<VideoShelfRating>? Ratings { get; set; }
    
    [JsonProperty("watch_progress")]
    public int? WatchProgress { get; set; }
    
    // 便利属性
    public bool IsVideoFile => !string.IsNullOrEmpty(FileId) && !string.IsNullOrEmpty(PickCode);
    /// <summary>
    /// This is true only when is_collection is exactly 1. Null and every other value give false.
    /// </summary>
    public bool IsCollectionItem => IsCollection == 1;
    
    /// <summary>
    /// FileName is used when it is non-empty. Otherwise Title is used, which defaults to an empty
    /// string.
    /// </summary>
    public string DisplayTitle => !string.IsNullOrEmpty(FileName) ? FileName : Title;
    
    public string CoverUrl 
    {
        // A raw cover URL wins unless it is empty or contains "placeholder" in any letter case.
        // Next, Cover is put into the thumbnail query as pick_code, and after that CoverSha1 is
        // put in as sha1, both at size 1440. The values are inserted as they are, with no URL
        // encoding.
        get
        {
            // 优先使用完整的 cover_url
            if (!string.IsNullOrEmpty(CoverUrlRaw) && !CoverUrlRaw.Contains("placeholder", StringComparison.OrdinalIgnoreCase))
                return CoverUrlRaw;
            
            // 尝试构造封面URL
            if (!string.IsNullOrEmpty(Cover))
                return $"https://thumb.soldato.com/?ct=cover&ac=base&pick_code={Cover}&size=1440";
            
            if (!string.IsNullOrEmpty(CoverSha1))
                return $"https://thumb.soldato.com/?ct=cover&ac=base&sha1={CoverSha1}&size=1440";
            
            // An empty string means none of the three cover fields gave a usable value.
            return string.Empty;
        }
    }
    
    public string FormattedFileSize
    {
        get
        {
            if (string.IsNullOrEmpty(FileSizeString))
                return string.Empty;
            
            // A size string that is not a whole number is shown exactly as received.
            if (!long.TryParse(FileSizeString, out var bytes))
                return FileSizeString;
            
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            
            // The loop divides by 1024 until the value is under 1024 or the unit reaches TB. For
            // example, "1572864" becomes 1536 KB and then 1.5, which is shown as "1.5 MB". A value
            // beyond the TB range stays in TB, such as "2048.0 TB", and a negative byte count
            // stays in B.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            
            return $"{size:F1} {sizes[order]}";
        }
    }
    
    public string FormattedDate
    {
        get
        {
            // WatchedTime takes precedence over CreatedTime. The value is read as Unix seconds and
            // converted to local time. If both are missing, CreatedTime's 0 gives the epoch in
            // local time. The format omits the year.
            var date = DateTimeOffset.FromUnixTimeSeconds(WatchedTime ?? CreatedTime).LocalDateTime;
            return date.ToString("MM-dd HH:mm");
        }
    }
    
    public string FormattedFilesCount
    {
        get
        {
            if (FilesCount == null)
                return string.Empty;
            
            // For example, 0 shows "空", 1 shows "1个" and 7 shows "7个". A negative count also goes
            // through the default arm.
            return FilesCount switch
            {
                0 => "空",
                1 => "1个",
                _ => $"{FilesCount}个"
            };
        }
    }
}

/// <summary>
/// 评分模型
/// </summary>
public class VideoShelfRating
{
    [JsonProperty("platform_id")]
    public int? PlatformId { get; set; }
    
    [JsonProperty("rating")]
    public float? Rating { get; set; }
    
    [JsonProperty("platform_name")]
    public string? PlatformName { get; set; }
}

/// <summary>
/// 视频架详情响应模型
/// </summary>
public class VideoShelfDetailResponse
{
    [JsonProperty("state")]
    public bool State { get; set; }
    
    [JsonProperty("error")]
    public string Error { get; set; } = string.Empty;
    
    [JsonProperty("errno")]
    public int Errno { get; set; }
    
    /// <summary>
    /// The detail payload is a single VideoShelfItem, so the same computed display properties apply
    /// to it.
    /// </summary>
    [JsonProperty("data")]
    public VideoShelfItem? Data { get; set; }
}

/// <summary>
/// 视频架关联文件响应模型
/// </summary>
public class VideoShelfRelatedFilesResponse
{
    [JsonProperty("state")]
    public bool State { get; set; }
    
    [JsonProperty("error")]
    public string Error { get; set; } = string.Empty;
    
    [JsonProperty("errno")]
    public int Errno { get; set; }
    
    [JsonProperty("data")]
    public VideoShelfRelatedFilesData? Data { get; set; }
}

/// <summary>
/// 视频架关联文件数据模型
/// </summary>
public class VideoShelfRelatedFilesData
{
    [JsonProperty("count")]
    public int Count { get; set; }
    
    /// <summary>
    /// As in the shelf list payload, List defaults to empty when the JSON omits list, and Count is
    /// read separately from it.
    /// </summary>
    [JsonProperty("list")]
    public List<VideoShelfRelatedFile> List { get; set; } = new();
}
