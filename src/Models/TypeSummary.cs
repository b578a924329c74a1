using Newtonsoft.Json;

namespace Talrovik.Models;

/// <summary>
/// 空间信息中单个文件类型的统计
/// </summary>
public class TypeSummary
{
    [JsonProperty("count")]
    public int Count { get; set; }

    [JsonProperty("size")]
    public long Size { get; set; }

    [JsonProperty("size_format")]
    public string SizeFormat { get; set; } = string.Empty;

    /// <summary>
    /// The percentage as the service reports it; TypeSummaryItem keeps it apart from its own
    /// locally computed fraction.
    /// </summary>
    [JsonProperty("percent")]
    public double Percent { get; set; }
}
