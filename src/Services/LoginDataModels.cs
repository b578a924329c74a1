namespace Talrovik.Services
{
    /// <summary>
    /// 二维码登录数据
    /// </summary>
    public class QRCodeLoginData : AccountLoginData
    {
    }

    /// <summary>
    /// 短信验证码登录数据
    /// </summary>
    public class SmsLoginData : AccountLoginData
    {
    }

    /// <summary>
    /// 两步验证登录数据
    /// </summary>
    public class TwoStepLoginData : AccountLoginData
    {
    }

    /// <summary>
    /// 登录信息数据（调用方目前不读取任何字段）
    /// </summary>
    public class LoginInfoData
    {
    }

    /// <summary>
    /// 发送两步验证码响应
    /// </summary>
    public class TwoStepSendCodeResponse
    {
        /// <summary>
        /// Like SendSmsResponse, state may come as true/false or as a number.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("state")]
        [Newtonsoft.Json.JsonConverter(typeof(BoolOrIntConverter))]
        public int State { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string? Message { get; set; }
    }
}
