/*
 * Maps the JSON of a listen-detail response with Newtonsoft.Json. An envelope with state, error
 * number and message wraps one collection, which carries its own audio files and child
 * collections. Besides the mapped fields, each class adds read-only display properties computed on
 * every read: cover URLs built by a fallback chain over three cover fields, hh:mm:ss durations
 * from second counts, byte sizes parsed from a string and scaled, and counts that treat a missing
 * list as zero. The detail and child classes each contain their own copy of the cover chain.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Talrovik.Models
{
    /// <summary>
    /// /category/get API 响应模型（获取收听详情）
    /// </summary>
    public class ListenDetailResponse
    {
        [JsonProperty("state")]
        public bool State { get; set; }
        
        [JsonProperty("errno")]
        public int Errno { get; set; }
        
        [JsonProperty("error")]
        public string Error { get; set; } = string.Empty;
        
        /// <summary>
        /// null! only quiets the nullable warning; if the JSON has no data field, Data stays null
        /// after deserializing.
        /// </summary>
        [JsonProperty("data")]
        public ListenDetailData Data { get; set; } = null!;
    }
    
    /// <summary>
    /// 收听详情数据
    /// </summary>
    public class ListenDetailData
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        
        [JsonProperty("channel_id")]
        public int ChannelId { get; set; }
        
        [JsonProperty("parent_id")]
        public int? ParentId { get; set; }
        
        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;
        
        [JsonProperty("cover")]
        public string? Cover { get; set; }
        
        /// <summary>
        /// Raw cover_url value, read through CoverUrl, which passes over it when it is empty or
        /// contains "placeholder".
        /// </summary>
        [JsonProperty("cover_url")]
        public string? CoverUrlRaw { get; set; }
        
        [JsonProperty("cover_sha1")]
        public string? CoverSha1 { get; set; }
        
        [JsonProperty("description")]
        public string? Description { get; set; }
        
        [JsonProperty("country")]
        public string? Country { get; set; }
        
        [JsonProperty("language")]
        public string? Language { get; set; }
        
        [JsonProperty("release_date")]
        public string? ReleaseDate { get; set; }
        
        [JsonProperty("duration")]
        public int? Duration { get; set; }
        
        [JsonProperty("created_time")]
        public int CreatedTime { get; set; }
        
        [JsonProperty("updated_time")]
        public int? UpdatedTime { get; set; }
        
        [JsonProperty("visited_time")]
        public int? VisitedTime { get; set; }
        
        [JsonProperty("files_data")]
        public List<AudioFileData>? FilesData { get; set; }
        
        [JsonProperty("children_data")]
        public List<AudioChildCollection>? ChildrenData { get; set; }
        
        /// <summary>
        /// 获取封面 URL
        /// </summary>
        public string? CoverUrl
        {
            // Tries three sources in order: cover_url as given, then cover used as a pick code in
            // a thumbnail query, then cover_sha1 in the same query. A value containing
            // "placeholder" is skipped in the first two steps but not for the sha1. For example,
            // an empty cover_url with cover "abc" returns the query with pick_code=abc and size
            // 1440. If all three are empty, the result is an empty string, not null.
            get
            {
                // 优先使用 cover_url 字段
                if (!string.IsNullOrEmpty(CoverUrlRaw) && !CoverUrlRaw.Contains("placeholder"))
                {
                    return CoverUrlRaw;
                }
                
                // 回退到 cover 字段，构建缩略图 URL
                if (!string.IsNullOrEmpty(Cover) && !Cover.Contains("placeholder"))
                {
                    return $"https://thumb.115.com/?ct=cover&ac=base&pick_code={Cover}&size=1440";
                }
                
                // 回退到 sha1 构建缩略图 URL
                if (!string.IsNullOrEmpty(CoverSha1))
                {
                    return $"https://thumb.115.com/?ct=cover&ac=base&sha1={CoverSha1}&size=1440";
                }
                
                return string.Empty;
            }
        }
        
        /// <summary>
        /// 获取格式化的时长字符串
        /// </summary>
        public string FormattedDuration
        {
            get
            {
                // Null, zero or negative durations give an empty string. For example, 125 seconds
                // gives "02:05" and 3725 gives "01:02:05". Hours come from TotalHours, so 90000
                // seconds prints "25:00:00" instead of wrapping into days.
                if (!Duration.HasValue || Duration.Value <= 0) return string.Empty;
                
                var timeSpan = TimeSpan.FromSeconds(Duration.Value);
                if (timeSpan.TotalHours >= 1)
                {
                    return $"{(int)timeSpan.TotalHours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
                }
                return $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
            }
        }
        
        /// <summary>
        /// 获取文件数量
        /// </summary>
        public int FilesCount => FilesData?.Count ?? 0;
        
        /// <summary>
        /// 获取子集合数量
        /// </summary>
        public int ChildrenCount => ChildrenData?.Count ?? 0;
    }
    
    /// <summary>
    /// 音频文件数据（files_data 中的每个文件）
    /// </summary>
    public class AudioFileData
    {
        [JsonProperty("file_name")]
        public string FileName { get; set; } = string.Empty;
        
        [JsonProperty("file_id")]
        public string FileId { get; set; } = string.Empty;
        
        /// <summary>
        /// file_size arrives as a string; FileSize parses it, and anything that is not a whole
        /// number, such as "" or "1.5", reads as 0.
        /// </summary>
        [JsonProperty("file_size")]
        public string FileSizeString { get; set; } = "0";
        
        [JsonProperty("pick_code")]
        public string PickCode { get; set; } = string.Empty;
        
        [JsonProperty("file_type")]
        public int FileType { get; set; }
        
        [JsonProperty("created_time")]
        public int CreatedTime { get; set; }
        
        [JsonProperty("is_mark")]
        public int IsMark { get; set; }
        
        [JsonProperty("play_long")]
        public int? PlayLong { get; set; }
        
        [JsonProperty("thumb")]
        public string? Thumb { get; set; }
        
        /// <summary>
        /// 文件大小（字节）
        /// </summary>
        public long FileSize
        {
            get
            {
                if (long.TryParse(FileSizeString, out long size))
                    return size;
                return 0;
            }
        }
        
        /// <summary>
        /// 获取格式化的文件大小
        /// </summary>
        public string FormattedFileSize
        {
            get
            {
                // Uses the same 1024-step scaling as FileNode.FormatFileSize, except that a size
                // of 0 prints "0 B" instead of "-". For example, 2048 gives "2 KB" and 5000 gives
                // "4.88 KB".
                var size = FileSize;
                string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                int order = 0;
                double len = size;
                while (len >= 1024 && order < sizes.Length - 1)
                {
                    order++;
                    len = len / 1024;
                }
                return $"{len:0.##} {sizes[order]}";
            }
        }
        
        /// <summary>
        /// 获取格式化的时长
        /// </summary>
        public string FormattedDuration
        {
            get
            {
                // Same format as the collection's FormattedDuration, read from play_long: 59 gives
                // "00:59", 3600 gives "01:00:00", and null or a non-positive value gives an empty
                // string.
                if (!PlayLong.HasValue || PlayLong.Value <= 0) return string.Empty;
                
                var timeSpan = TimeSpan.FromSeconds(PlayLong.Value);
                if (timeSpan.TotalHours >= 1)
                {
                    return $"{(int)timeSpan.TotalHours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
                }
                return $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
            }
        }
        
        /// <summary>
        /// 获取缩略图 URL
        /// </summary>
        public string ThumbUrl
        {
            get
            {
                // Thumb is appended as a path under the fixed thumbnail host; null or empty gives
                // an empty string rather than null.
                if (!string.IsNullOrEmpty(Thumb))
                {
                    return $"https://thumb.115.com/{Thumb}";
                }
                return string.Empty;
            }
        }
    }
    
    /// <summary>
    /// 子集合
    /// </summary>
    public class AudioChildCollection
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        
        [JsonProperty("channel_id")]
        public int ChannelId { get; set; }
        
        [JsonProperty("parent_id")]
        public int? ParentId { get; set; }
        
        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;
        
        [JsonProperty("cover")]
        public string? Cover { get; set; }
        
        [JsonProperty("cover_url")]
        public string? CoverUrlRaw { get; set; }
        
        [JsonProperty("cover_sha1")]
        public string? CoverSha1 { get; set; }
        
        /// <summary>
        /// Nullable, so a missing files_count stays distinct from zero; FormattedFileCount shows
        /// nothing for null but a label for 0.
        /// </summary>
        [JsonProperty("files_count")]
        public int? FilesCount { get; set; }
        
        [JsonProperty("created_time")]
        public int CreatedTime { get; set; }
        
        [JsonProperty("updated_time")]
        public int? UpdatedTime { get; set; }
        
        /// <summary>
        /// 获取封面 URL
        /// </summary>
        public string? CoverUrl
        {
            // Same three-step fallback as ListenDetailData.CoverUrl: cover_url, then cover as a
            // pick code, then cover_sha1. Placeholder values are skipped in the first two steps,
            // and the result is an empty string when nothing applies.
            get
            {
                if (!string.IsNullOrEmpty(CoverUrlRaw) && !CoverUrlRaw.Contains("placeholder"))
                {
                    return CoverUrlRaw;
                }
                
                if (!string.IsNullOrEmpty(Cover) && !Cover.Contains("placeholder"))
                {
                    return $"https://thumb.115.com/?ct=cover&ac=base&pick_code={Cover}&size=1440";
                }
                
                if (!string.IsNullOrEmpty(CoverSha1))
                {
                    return $"https://thumb.115.com/?ct=cover&ac=base&sha1={CoverSha1}&size=1440";
                }
                
                return string.Empty;
            }
        }
        
        /// <summary>
        /// 获取格式化的文件数量
        /// </summary>
        public string FormattedFileCount
        {
            get
            {
                // Null gives an empty string and 0 gives a fixed label. 1 and larger counts print
                // the number with the same suffix, so 12 prints "12个".
                if (!FilesCount.HasValue) return string.Empty;
                return FilesCount.Value switch
                {
                    0 => "空",
                    1 => "1个",
                    _ => $"{FilesCount}个"
                };
            }
        }
    }
}
