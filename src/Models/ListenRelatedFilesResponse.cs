/*
 * Maps the JSON of a listen related-files response. It uses the same state, errno and error
 * envelope as the detail response, around a count, a list of AudioFileData entries reused from the
 * detail model, and an optional last_file_id.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Talrovik.Models
{
    /// <summary>
    /// /category/userlisten/list API 响应模型（获取收听关联文件）
    /// </summary>
    public class ListenRelatedFilesResponse
    {
        [JsonProperty("state")]
        public bool State { get; set; }
        
        [JsonProperty("errno")]
        public int Errno { get; set; }
        
        [JsonProperty("error")]
        public string Error { get; set; } = string.Empty;
        
        /// <summary>
        /// As in ListenDetailResponse, null! only quiets the warning, and Data stays null if the
        /// JSON lacks a data field.
        /// </summary>
        [JsonProperty("data")]
        public ListenRelatedFilesData Data { get; set; } = null!;
    }
    
    /// <summary>
    /// 收听关联文件数据
    /// </summary>
    public class ListenRelatedFilesData
    {
        [JsonProperty("count")]
        public int Count { get; set; }
        
        /// <summary>
        /// Starts as an empty list, so a response with no list field still yields a non-null list.
        /// </summary>
        [JsonProperty("list")]
        public List<AudioFileData> List { get; set; } = new();
        
        [JsonProperty("last_file_id")]
        public string? LastFileId { get; set; }
    }
}
