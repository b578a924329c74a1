using Newtonsoft.Json;

namespace Talrovik.Services
{
    /// <summary>
    /// 是否需要输入密钥响应（check_secret_token），字段位于顶层
    /// </summary>
    public class NeedSecurityPasswordResponse
    {
        /// <summary>
        /// 0 表示未启用密钥
        /// </summary>
        [JsonProperty("en")]
        public int En { get; set; }

        /// <summary>
        /// 大于 0 表示需要输入密钥
        /// </summary>
        [JsonProperty("needpasswd")]
        public int NeedPasswd { get; set; }
    }

    /// <summary>
    /// 密钥验证响应（user/security_key_check）
    /// </summary>
    public class SecurityKeyCheckResponse
    {
        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<SecurityKeyCheckData>))]
        public SecurityKeyCheckData? Data { get; set; }
    }

    /// <summary>
    /// 密钥验证数据
    /// </summary>
    public class SecurityKeyCheckData
    {
        [JsonProperty("token")]
        public string? Token { get; set; }
    }

    /// <summary>
    /// 密钥状态响应（user/security_key_status）
    /// </summary>
    public class SecurityKeyStatusResponse
    {
        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<SecurityKeyStatusData>))]
        public SecurityKeyStatusData? Data { get; set; }
    }

    /// <summary>
    /// 密钥状态数据
    /// </summary>
    public class SecurityKeyStatusData
    {
        [JsonProperty("is_set")]
        public bool IsSet { get; set; }

        [JsonProperty("is_new")]
        public bool IsNew { get; set; }
    }

    /// <summary>
    /// 密钥剩余时间响应（user/security_key_remaining_time）
    /// </summary>
    public class SecurityKeyRemainingTimeResponse
    {
        [JsonProperty("data")]
        [JsonConverter(typeof(EmptyArrayToNullConverter<SecurityKeyRemainingTimeData>))]
        public SecurityKeyRemainingTimeData? Data { get; set; }
    }

    /// <summary>
    /// 密钥剩余时间数据
    /// </summary>
    public class SecurityKeyRemainingTimeData
    {
        [JsonProperty("remaining_time")]
        public int RemainingTime { get; set; }
    }
}
