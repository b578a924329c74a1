using Newtonsoft.Json;
using Talrovik.Services;

namespace Talrovik.Models
{
    /// <summary>
    /// 空间信息响应（files/index_info）
    /// </summary>
    public class SpaceInfoResponse
    {
        [JsonProperty("state")]
        public bool State { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<SpaceInfoData>))]
        public SpaceInfoData? Data { get; set; }
    }
}
