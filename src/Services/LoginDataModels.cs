namespace Talrovik.Services
{
    /// <summary>
    /// 二维码登录数据
    /// </summary>
    public class QRCodeLoginData
    {
        public CookieInfo? Cookie { get; set; }
        public int User_Id { get; set; }
        public string? User_Name { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public FaceInfo? Face { get; set; }
        public int Mark { get; set; }
    }

    /// <summary>
    /// 短信验证码登录数据
    /// </summary>
    public class SmsLoginData
    {
        public CookieInfo? Cookie { get; set; }
        public int User_Id { get; set; }
        public string? User_Name { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public FaceInfo? Face { get; set; }
        public int Mark { get; set; }
    }

    /// <summary>
    /// 两步验证登录数据
    /// </summary>
    public class TwoStepLoginData
    {
        public CookieInfo? Cookie { get; set; }
        public int User_Id { get; set; }
        public string? User_Name { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public FaceInfo? Face { get; set; }
        public int Mark { get; set; }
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
