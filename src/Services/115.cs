/*
 * Plain property bags and two Newtonsoft converters that define how the login-related JSON
 * responses in this namespace are read. Most response types share the same State, Code, Message
 * and Data shape, with Data typed per call, and several Data properties are bound through
 * EmptyArrayToNullConverter<T> instead of default binding. SendSmsResponse names its keys
 * explicitly and reads state through BoolOrIntConverter, so a boolean state and an integer state
 * land in the same int property. The types hold no logic of their own; callers inspect State, Code
 * and the payload after deserialization.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Talrovik.Services
{
    /// <summary>
    /// 115二维码登录响应
    /// </summary>
    public class LoginResponse
    {
        /// <summary>
        /// Without explicit JsonProperty names these properties rely on Newtonsoft's default
        /// case-insensitive name matching, so a JSON key such as state binds to State.
        /// </summary>
        public int State { get; set; }
        public int Code { get; set; }
        public string? Message { get; set; }
        public QRCodeData? Data { get; set; }
    }

    /// <summary>
    /// 二维码数据
    /// </summary>
    public class QRCodeData
    {
        public string? Uid { get; set; }
        /// <summary>
        /// Held as long rather than int, so integer values beyond the int range still bind.
        /// </summary>
        public long Time { get; set; }
        public string? Sign { get; set; }
        public string? Qrcode { get; set; }
    }

    /// <summary>
    /// 二维码状态响应
    /// </summary>
    public class QRCodeStatus
    {
        public int State { get; set; }
        public int Code { get; set; }
        public string? Message { get; set; }
        public QRCodeStatusData? Data { get; set; }
    }

    /// <summary>
    /// 二维码状态数据
    /// </summary>
    public class QRCodeStatusData
    {
        public int Status { get; set; }
        public string? Msg { get; set; }
    }

    /// <summary>
    /// 二维码登录结果响应
    /// </summary>
    public class QRCodeLoginResponse
    {
        public int State { get; set; }
        public int Code { get; set; }
        public string? Message { get; set; }
        public QRCodeLoginData? Data { get; set; }
    }

    /// <summary>
    /// 头像信息
    /// </summary>
    public class FaceInfo
    {
        public string? Face_L { get; set; }
        public string? Face_M { get; set; }
        public string? Face_S { get; set; }
    }

    /// <summary>
    /// Cookie信息
    /// </summary>
    public class CookieInfo
    {
        public string? UID { get; set; }
        public string? CID { get; set; }
        public string? SEID { get; set; }
        public string? KID { get; set; }
    }

    /// <summary>
    /// 发送短信验证码响应
    /// </summary>
    public class SendSmsResponse
    {
        /// <summary>
        /// Read through BoolOrIntConverter, so state: true becomes 1, state: false becomes 0, and
        /// an integer passes through unchanged.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("state")]
        [Newtonsoft.Json.JsonConverter(typeof(BoolOrIntConverter))]
        public int State { get; set; }

        [Newtonsoft.Json.JsonProperty("code")]
        public int Code { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string? Message { get; set; }

        /// <summary>
        /// Bound through EmptyArrayToNullConverter&lt;SendSmsData&gt; rather than by default object
        /// binding; the same converter pattern is applied to the Data properties of the other login
        /// responses below.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("data")]
        [Newtonsoft.Json.JsonConverter(typeof(EmptyArrayToNullConverter<SendSmsData>))]
        public SendSmsData? Data { get; set; }

        /// <summary>
        /// Nullable, so a response with no errno key leaves ErrorNo null, which stays
        /// distinguishable from an explicit 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("errno")]
        public int? ErrorNo { get; set; }

        [Newtonsoft.Json.JsonProperty("error")]
        public string? Error { get; set; }
    }

    /// <summary>
    /// 发送短信验证码数据
    /// </summary>
    public class SendSmsData
    {
        public string? SessionId { get; set; }
        public int ExpiresIn { get; set; }
    }

    /// <summary>
    /// 短信验证码登录响应
    /// </summary>
    public class SmsLoginResponse
    {
        public int State { get; set; }
        public int Code { get; set; }
        public string? Message { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(EmptyArrayToNullConverter<SmsLoginData>))]
        public SmsLoginData? Data { get; set; }
    }

    /// <summary>
    /// 账号密码登录响应
    /// </summary>
    public class AccountLoginResponse
    {
        public int State { get; set; }
        public int Code { get; set; }
        public string? Message { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(EmptyArrayToNullConverter<AccountLoginData>))]
        public AccountLoginData? Data { get; set; }
    }

    /// <summary>
    /// 账号密码登录数据
    /// </summary>
    public class AccountLoginData
    {
        public CookieInfo? Cookie { get; set; }
        public int User_Id { get; set; }
        public string? User_Name { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public FaceInfo? Face { get; set; }
        /// <summary>
        /// Typed long, unlike the int fields beside it, so an integer value that exceeds the int
        /// range still deserializes.
        /// </summary>
        public long Is_Vip { get; set; }
        public int Mark { get; set; }
        /// <summary>
        /// The explicit name pins this key to bind_mobile; the other snake_case fields here bind
        /// through Newtonsoft's case-insensitive name matching.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("bind_mobile")]
        public int Bind_Mobile { get; set; }
        public string? Token { get; set; }
    }

    /// <summary>
    /// Bool/Int兼容转换器, 用于反序列化API返回的state字段
    /// </summary>
    public class BoolOrIntConverter : Newtonsoft.Json.JsonConverter
    {
        /// <summary>
        /// Newtonsoft consults CanConvert only when the converter is registered on a serializer;
        /// when it is attached by JsonConverter attribute, as on SendSmsResponse.State, it runs for
        /// that property regardless.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int);
        }

        /// <summary>
        /// Loads the whole token first so its JSON type can be inspected before a conversion is
        /// chosen: a boolean maps to 1 or 0 and an integer is returned as is, e.g. true gives 1 and
        /// 2 gives 2.
        /// </summary>
        public override object? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object? existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            var token = Newtonsoft.Json.Linq.JToken.Load(reader);
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
            {
                return token.Value<bool>() ? 1 : 0;
            }
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
            {
                return token.Value<int>();
            }
            // Any other token type, such as the string "1", a null or a float, falls back to 0
            // rather than throwing.
            return 0;
        }

        /// <summary>
        /// Writes the value with the serializer unchanged, so a state that was read from true is
        /// written back as the number 1.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object? value, Newtonsoft.Json.JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }

    /// <summary>
    /// 登录信息响应
    /// </summary>
    public class LoginInfoResponse
    {
        public int State { get; set; }
        public int Code { get; set; }
        public string? Message { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(EmptyArrayToNullConverter<LoginInfoData>))]
        public LoginInfoData? Data { get; set; }
    }

    /// <summary>
    /// 绑定手机号响应
    /// </summary>
    public class BindMobileResponse
    {
        public int State { get; set; }
        public int Code { get; set; }
        public string? Message { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(EmptyArrayToNullConverter<BindMobileData>))]
        public BindMobileData? Data { get; set; }
    }

    /// <summary>
    /// 绑定手机号数据
    /// </summary>
    public class BindMobileData
    {
        public string? Mobile { get; set; }
        [Newtonsoft.Json.JsonProperty("bind_mobile")]
        public int Bind_Mobile { get; set; }
        public int User_Id { get; set; }
    }

    /// <summary>
    /// 两步验证登录响应
    /// </summary>
    public class TwoStepLoginResponse
    {
        [Newtonsoft.Json.JsonProperty("state")]
        public int State { get; set; }

        [Newtonsoft.Json.JsonProperty("code")]
        public int Code { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string? Message { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(EmptyArrayToNullConverter<TwoStepLoginData>))]
        public TwoStepLoginData? Data { get; set; }
    }
}
