/*
 * Maps the JSON listen-list response with Newtonsoft attributes: an envelope of state, errno,
 * error and data, a data block of count and list, and one entry per collection or audio item.
 * Audio entries may use short keys (pc, fid, n, s). Those keys fall into the extension dictionary,
 * and the OnDeserialized hook copies them into the named properties only when the properties are
 * still empty. Read-only properties then turn the stored strings and Unix-second timestamps into a
 * numeric size, local-time text, a file count label and a cover image address.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Talrovik.Models
{
    /// <summary>
    /// 我的收听列表响应
    /// </summary>
    public class MyListenResponse
    {
        [JsonProperty("state")]
        public bool State { get; set; }

        [JsonProperty("errno")]
        public int Errno { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; } = string.Empty;

        /// <summary>
        /// Data has no initializer, so it stays null when the response lacks "data".
        /// </summary>
        [JsonProperty("data")]
        public MyListenData Data { get; set; }
    }

    /// <summary>
    /// 我的收听列表数据
    /// </summary>
    public class MyListenData
    {
        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("list")]
        public List<MyListenCollection> List { get; set; } = new List<MyListenCollection>();
    }

    /// <summary>
    /// 我的收听音集项
    /// </summary>
    public class MyListenCollection
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("channel_id")]
        public int ChannelId { get; set; }

        [JsonProperty("parent_id")]
        public int? ParentId { get; set; }

        [JsonProperty("cover")]
        public string Cover { get; set; }

        [JsonProperty("cover_sha1")]
        public string CoverSha1 { get; set; }

        /// <summary>
        /// Holds the server value unchanged. Callers should read CoverUrl, which applies the
        /// fallbacks.
        /// </summary>
        [JsonProperty("cover_url")]
        public string CoverUrlRaw { get; set; }

        [JsonProperty("pick_code")]
        public string PickCode { get; set; }

        // 音频文件通常使用 pc 代替 pick_code
        [JsonProperty("file_id")]
        public string FileId { get; set; }
        
        [JsonProperty("file_name")]
        public string FileName { get; set; }
        
        /// <summary>
        /// The size is kept as text because it can arrive from either "file_size" or "s". FileSize
        /// parses it on demand.
        /// </summary>
        [JsonProperty("file_size")]
        public string FileSizeString { get; set; }
        
        [JsonProperty("files_count")]
        public int? FilesCount { get; set; }

        /// <summary>
        /// This field is not nullable, so a missing value becomes 0. FormattedCreateTime then shows
        /// the Unix epoch in local time.
        /// </summary>
        [JsonProperty("created_time")]
        public int CreatedTime { get; set; }

        [JsonProperty("updated_time")]
        public int? UpdatedTime { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;
        
        [JsonProperty("listened_time")]
        public int? ListenedTime { get; set; }

        // 音频文件的额外字段可以通过额外数据缓存
        [JsonExtensionData]
        private IDictionary<string, JToken> _additionalData;

        /// <summary>
        /// Json.NET calls this after it fills the object, so the extension dictionary already holds
        /// every key that matched no property. The dictionary is null when every key matched.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (_additionalData == null) return;
            
            // 如果字段为空，尝试从扩展数据中提取
            if (string.IsNullOrEmpty(PickCode) && _additionalData.TryGetValue("pc", out var pc))
            {
                // The named keys win over the short ones. If both "pick_code":"a" and "pc":"b"
                // arrive, PickCode stays "a". ToString on a number token gives its digits, so "s":
                // 2048 becomes "2048".
                PickCode = pc.ToString();
            }
            if (string.IsNullOrEmpty(FileId) && _additionalData.TryGetValue("fid", out var fid))
            {
                FileId = fid.ToString();
            }
            if (string.IsNullOrEmpty(FileName) && _additionalData.TryGetValue("n", out var n))
            {
                FileName = n.ToString();
            }
            // Filling FileSizeString here is what lets FileSize work for items that only send "s".
            if (string.IsNullOrEmpty(FileSizeString) && _additionalData.TryGetValue("s", out var s))
            {
                FileSizeString = s.ToString();
            }
        }
        
        /// <summary>
        /// 文件大小 (字节)
        /// </summary>
        public long? FileSize
        {
            get
            {
                if (string.IsNullOrEmpty(FileSizeString)) return null;
                // Any value that is not an integer yields null rather than throwing. For example,
                // "12.5" fails long.TryParse.
                if (long.TryParse(FileSizeString, out long result))
                    return result;
                return null;
            }
        }

        /// <summary>
        /// 格式化收听时间
        /// </summary>
        public string FormattedListenTime
        {
            get
            {
                if (!ListenedTime.HasValue) return string.Empty;
                // Unix seconds are converted to the machine's local zone, so the same value can
                // show different hours on different machines.
                var time = System.DateTimeOffset.FromUnixTimeSeconds(ListenedTime.Value).LocalDateTime;
                
                return time.ToString("MM-dd HH:mm");
            }
        }

        /// <summary>
        /// 封面 URL（如果有 URL 字段则直接使用，否则构建 URL）
        /// </summary>
        public string CoverUrl
        {
            get
            {
                // 优先使用返回的完整 URL
                if (!string.IsNullOrEmpty(CoverUrlRaw) && !CoverUrlRaw.Contains("placeholder"))
                {
                    return CoverUrlRaw;
                }
                // 回退到 Cover pick_code
                if (!string.IsNullOrEmpty(Cover) && !Cover.Contains("placeholder"))
                {
                    return $"https://thumb.115.com/?ct=cover&ac=base&pick_code={Cover}&size=1440";
                }
                // 回退到 CoverSha1
                if (!string.IsNullOrEmpty(CoverSha1))
                {
                    return $"https://thumb.115.com/?ct=cover&ac=base&sha1={CoverSha1}&size=1440";
                }
                // Returned when no cover source is usable, for example when all three fields are
                // empty or the first two contain "placeholder" and the SHA1 is empty.
                return string.Empty;
            }
        }

        /// <summary>
        /// 格式化文件数量显示
        /// </summary>
        public string FormattedFileCount
        {
            get
            {
                if (!FilesCount.HasValue) return string.Empty;
                // Null was handled above. 0 gives "空", 3 gives "3个", and the case for 1 produces
                // the same text the default would.
                return FilesCount switch
                {
                    0 => "空",
                    1 => "1个",
                    _ => $"{FilesCount}个"
                };
            }
        }

        /// <summary>
        /// 格式化创建时间
        /// </summary>
        public string FormattedCreateTime
        {
            get
            {
                var time = System.DateTimeOffset.FromUnixTimeSeconds(CreatedTime).LocalDateTime;
                return time.ToString("yyyy-MM-dd");
            }
        }
    }
}
