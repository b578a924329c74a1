using System.Collections.Generic;
using Newtonsoft.Json;
using Talrovik.Services;

namespace Talrovik.Models
{
    /// <summary>
    /// 推送解压任务响应（POST files/push_extract）
    /// </summary>
    public class PushExtractResponse
    {
        [JsonProperty("state")]
        public bool State { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<PushExtractData>))]
        public PushExtractData? Data { get; set; }
    }

    /// <summary>
    /// 推送解压任务数据
    /// </summary>
    public class PushExtractData
    {
        /// <summary>
        /// 解压状态数值，调用方直接转换为 ExtractStatus
        /// </summary>
        [JsonProperty("unzip_status")]
        public int UnzipStatus { get; set; }
    }

    /// <summary>
    /// 解压状态查询响应（GET files/push_extract）
    /// </summary>
    public class CheckExtractStatusResponse
    {
        [JsonProperty("state")]
        public bool State { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<CheckExtractStatusData>))]
        public CheckExtractStatusData? Data { get; set; }
    }

    /// <summary>
    /// 解压状态查询数据
    /// </summary>
    public class CheckExtractStatusData
    {
        [JsonProperty("extract_status")]
        public ExtractStatusInfo? ExtractStatus { get; set; }
    }

    /// <summary>
    /// 解压状态与进度
    /// </summary>
    public class ExtractStatusInfo
    {
        [JsonProperty("unzip_status")]
        public int UnzipStatus { get; set; }

        [JsonProperty("progress")]
        public int Progress { get; set; }
    }

    /// <summary>
    /// 压缩包文件列表响应（files/extract_info）
    /// </summary>
    public class GetExtractFileListResponse
    {
        [JsonProperty("state")]
        public bool State { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<GetExtractFileListData>))]
        public GetExtractFileListData? Data { get; set; }
    }

    /// <summary>
    /// 压缩包文件列表数据
    /// </summary>
    public class GetExtractFileListData
    {
        [JsonProperty("list")]
        public List<ExtractFileInfo>? List { get; set; }

        /// <summary>
        /// 当前路径节点，第一个为根目录
        /// </summary>
        [JsonProperty("paths")]
        public PathItem[]? Paths { get; set; }
    }

    /// <summary>
    /// 提取文件到网盘响应（files/add_extract_file）
    /// </summary>
    public class AddExtractFilesResponse
    {
        [JsonProperty("state")]
        public bool State { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<AddExtractFilesData>))]
        public AddExtractFilesData? Data { get; set; }
    }

    /// <summary>
    /// 提取文件到网盘数据
    /// </summary>
    public class AddExtractFilesData
    {
        [JsonProperty("extract_id")]
        public string? ExtractId { get; set; }
    }
}
