using Newtonsoft.Json;

namespace Talrovik.Models
{
    /// <summary>
    /// 音频播放信息（/files/music 响应）
    /// </summary>
    public class AudioPlayInfo
    {
        [JsonProperty("state")]
        public bool State { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("errno")]
        public int Errno { get; set; }

        /// <summary>
        /// 音频地址（优先使用）
        /// </summary>
        [JsonProperty("audio_url")]
        public string? AudioUrl { get; set; }

        /// <summary>
        /// 备用地址
        /// </summary>
        [JsonProperty("url")]
        public string? Url { get; set; }
    }
}
