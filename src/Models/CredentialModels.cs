using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrovik.Models;

/// <summary>
/// 账号密码项（密码保险箱）
/// </summary>
public partial class CredentialItem : ObservableObject
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("created_at")]
    public string? CreatedAt { get; set; }

    [JsonProperty("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// 是否收藏，服务器以 0/1 返回
    /// </summary>
    [ObservableProperty]
    [property: JsonProperty("starred")]
    private bool _starred;

    /// <summary>
    /// 列表显示的标题（本地生成，不来自接口）
    /// </summary>
    [JsonIgnore]
    public string? DecryptedTitle { get; set; }
}

/// <summary>
/// 密码列表响应
/// </summary>
public class CredentialListResponse
{
    [JsonProperty("state")]
    [JsonConverter(typeof(Talrovik.Services.BoolOrIntConverter))]
    public int State { get; set; }

    [JsonProperty("data")]
    public CredentialListData? Data { get; set; }
}

/// <summary>
/// 密码列表数据
/// </summary>
public class CredentialListData
{
    [JsonProperty("items")]
    public List<CredentialItem>? Items { get; set; }

    [JsonProperty("total")]
    public int Total { get; set; }
}

/// <summary>
/// 密码详情响应（get_item）
/// </summary>
public class CredentialDetailResponse
{
    [JsonProperty("state")]
    [JsonConverter(typeof(Talrovik.Services.BoolOrIntConverter))]
    public int State { get; set; }

    [JsonProperty("data")]
    public CredentialItem? Data { get; set; }
}

/// <summary>
/// 证件项
/// </summary>
public class CertificateItem
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("card_name")]
    public string? CardName { get; set; }

    [JsonProperty("show_name")]
    public string? ShowName { get; set; }

    [JsonProperty("number")]
    public string? Number { get; set; }

    [JsonProperty("type_name")]
    public string? TypeName { get; set; }

    /// <summary>
    /// 字段列表，接口以 JSON 数组字符串（或数组）返回：[{"key":"00001","data":"..."}]
    /// </summary>
    [JsonProperty("fields")]
    public JToken? RawFields { get; set; }

    /// <summary>
    /// 按 key 展开的字段值；字符串值保持为 string
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, object> Fields
    {
        get
        {
            var result = new Dictionary<string, object>();
            try
            {
                var array = RawFields?.Type == JTokenType.String
                    ? JToken.Parse(RawFields.Value<string>() ?? "[]") as JArray
                    : RawFields as JArray;
                if (array == null) return result;

                foreach (var entry in array)
                {
                    var key = entry["key"]?.ToString();
                    var data = entry["data"];
                    if (string.IsNullOrEmpty(key) || data == null) continue;
                    result[key] = data.Type == JTokenType.String ? data.Value<string>()! : data.ToString();
                }
            }
            catch (JsonException)
            {
                // Malformed field text yields no fields.
            }
            return result;
        }
    }
}

/// <summary>
/// 证件列表响应
/// </summary>
public class CertificateListResponse
{
    [JsonProperty("state")]
    [JsonConverter(typeof(Talrovik.Services.BoolOrIntConverter))]
    public int State { get; set; }

    [JsonProperty("data")]
    public CertificateListData? Data { get; set; }
}

/// <summary>
/// 证件列表数据
/// </summary>
public class CertificateListData
{
    [JsonProperty("info_list")]
    public List<CertificateItem>? List { get; set; }
}

/// <summary>
/// 证件详情响应（get_info）
/// </summary>
public class CertificateDetailResponse
{
    [JsonProperty("state")]
    [JsonConverter(typeof(Talrovik.Services.BoolOrIntConverter))]
    public int State { get; set; }

    [JsonProperty("data")]
    public CertificateItem? Data { get; set; }
}

/// <summary>
/// 日记列表项
/// </summary>
public class DiaryItem
{
    [JsonProperty("info")]
    public DiaryInfo? Info { get; set; }
}

/// <summary>
/// 日记信息
/// </summary>
public partial class DiaryInfo : ObservableObject
{
    [JsonProperty("diary_id")]
    public int DiaryId { get; set; }

    [ObservableProperty]
    [property: JsonProperty("subject")]
    private string? _subject;

    [JsonProperty("content")]
    public string? Content { get; set; }

    [JsonProperty("abstract")]
    public string? Abstract { get; set; }

    /// <summary>
    /// 标签，JSON 数组字符串，例如 ["a","b"]
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TagsList))]
    [property: JsonProperty("tags")]
    private string? _tags;

    /// <summary>
    /// 发布时间（Unix 秒）
    /// </summary>
    [JsonProperty("user_time")]
    public long UserTime { get; set; }

    [JsonIgnore]
    public string FormattedUserTime => UserTime > 0
        ? DateTimeOffset.FromUnixTimeSeconds(UserTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
        : string.Empty;

    [JsonIgnore]
    public List<string> TagsList
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Tags)) return new List<string>();
            try
            {
                return JsonConvert.DeserializeObject<List<string>>(Tags) ?? new List<string>();
            }
            catch (JsonException)
            {
                // Not a JSON array: treat the text as a single tag.
                return new List<string> { Tags };
            }
        }
    }
}

/// <summary>
/// 日记列表响应
/// </summary>
public class DiaryListResponse
{
    [JsonProperty("state")]
    public bool State { get; set; }

    [JsonProperty("data")]
    public DiaryListData? Data { get; set; }
}

/// <summary>
/// 日记列表数据
/// </summary>
public class DiaryListData
{
    [JsonProperty("diary_list")]
    public List<DiaryItem>? List { get; set; }

    [JsonProperty("count")]
    public int Count { get; set; }
}

/// <summary>
/// 日记详情响应
/// </summary>
public class DiaryDetailResponse
{
    [JsonProperty("state")]
    public bool State { get; set; }

    [JsonProperty("data")]
    public DiaryInfo? Data { get; set; }
}
