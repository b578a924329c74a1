using System.Collections.Generic;
using Newtonsoft.Json;

namespace Talrovik.Models
{
    /// <summary>
    /// 空间信息数据（files/index_info 的 data）
    /// </summary>
    public class SpaceInfoData
    {
        [JsonProperty("space_info")]
        public SpaceInfoDetail? SpaceInfo { get; set; }

        [JsonProperty("count_space_nums")]
        public SpaceCountInfo? CountSpaceNums { get; set; }
    }

    /// <summary>
    /// 空间容量
    /// </summary>
    public class SpaceInfoDetail
    {
        [JsonProperty("all_use")]
        public SpaceSizeItem? AllUse { get; set; }

        [JsonProperty("all_total")]
        public SpaceSizeItem? AllTotal { get; set; }
    }

    /// <summary>
    /// 容量值（字节）
    /// </summary>
    public class SpaceSizeItem
    {
        [JsonProperty("size")]
        public long Size { get; set; }
    }

    /// <summary>
    /// 按类型统计，键为类型代码（如 PIC、DOC）
    /// </summary>
    public class SpaceCountInfo
    {
        [JsonProperty("type_summary")]
        public Dictionary<string, TypeSummary>? TypeSummary { get; set; }
    }
}
