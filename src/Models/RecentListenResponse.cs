using System.Collections.Generic;
using Newtonsoft.Json;
using Talrovik.Services;

namespace Talrovik.Models
{
    /// <summary>
    /// 音频列表响应（multimedia/recent_listen、listen、collection_listen）
    /// </summary>
    public class RecentListenResponse
    {
        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<RecentListenData>))]
        public RecentListenData? Data { get; set; }
    }

    /// <summary>
    /// 音频列表数据
    /// </summary>
    public class RecentListenData
    {
        [JsonProperty("list")]
        public List<RecentListenItem>? List { get; set; }
    }
}
