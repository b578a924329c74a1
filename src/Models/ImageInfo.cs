using Newtonsoft.Json;
using System.Collections.Generic;

namespace Talrovik.Models
{
    /// <summary>
    /// 图片信息响应模型
    /// </summary>
    public class ImageInfo
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        [JsonProperty("state")]
        public bool State { get; set; }
        
        /// <summary>
        /// 图片数据
        /// </summary>
        [JsonProperty("data")]
        public ImageData? Data { get; set; }
    }
    
    /// <summary>
    /// 图片数据
    /// </summary>
    public class ImageData
    {
        /// <summary>
        /// 图片URL（小图，用于预览）
        /// </summary>
        [JsonProperty("url")]
        public string? Url { get; set; }
        
        /// <summary>
        /// 所有尺寸的图片URL
        /// </summary>
        [JsonProperty("all_url")]
        public List<string>? AllUrl { get; set; }
        
        /// <summary>
        /// 原始大图URL
        /// </summary>
        [JsonProperty("origin_url")]
        public string? OriginUrl { get; set; }
        
        /// <summary>
        /// 源文件URL（推荐用于播放）
        /// </summary>
        [JsonProperty("source_url")]
        public string? SourceUrl { get; set; }
        
        /// <summary>
        /// 文件名
        /// </summary>
        [JsonProperty("file_name")]
        public string? FileName { get; set; }
        
        /// <summary>
        /// 文件SHA1
        /// </summary>
        [JsonProperty("file_sha1")]
        public string? FileSha1 { get; set; }
        
        /// <summary>
        /// 提取码
        /// </summary>
        [JsonProperty("pick_code")]
        public string? PickCode { get; set; }
    }
}
