/*
 * Manages the signed-in session. The QR code, SMS code, password and two-step code logins each
 * post a form through IApiService. When the response has State 1 and a cookie, the method builds a
 * cookie string, gives it to the API service, saves it and a UserInfo through ISettingsService,
 * and keeps the UserInfo in _currentUser. The QR path takes three calls: LoginWithQRCodeAsync asks
 * for a token, CheckQRCodeStatusAsync queries with uid, sign and time, and
 * CompleteQRCodeLoginAsync turns the uid into a session. IsLoggedInAsync restores the saved
 * session, GetUserInfoAsync refreshes it from the server, and LogoutAsync clears memory, settings
 * and cache.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using PlatformHelper = Talrovik.Helpers.PlatformHelper;
using Talrovik.Models;
using System.Security.Cryptography;
using System.Linq;

namespace Talrovik.Services;

public class AuthService : IAuthService
{
    private readonly IApiService _apiService;
    private readonly ISettingsService _settingsService;
    private readonly ICacheService _cacheService;
    /// <summary>
    /// This is the state shared across methods. Successful logins, IsLoggedInAsync,
    /// GetUserInfoAsync, GetUserIdAsync and SaveUserInfoAsync replace it, and LogoutAsync sets it
    /// to null.
    /// </summary>
    private UserInfo? _currentUser;

    public AuthService(IApiService apiService, ISettingsService settingsService, ICacheService cacheService)
    {
        _apiService = apiService;
        _settingsService = settingsService;
        _cacheService = cacheService;
    }

    /// <summary>
    /// Treats the user as logged in when a saved cookie exists; the server is not asked. It also
    /// puts the cookie on the API service and, if saved user info exists, loads it into
    /// _currentUser. Otherwise _currentUser keeps its current value.
    /// </summary>
    public async Task<bool> IsLoggedInAsync()
    {
        var cookie = await _settingsService.GetCookieAsync();
        if (string.IsNullOrEmpty(cookie))
        {
            return false;
        }

        // 恢复Cookie到API服务
        _apiService.SetCookie(cookie);

        // 尝试恢复用户信息
        var savedUserInfo = await _settingsService.GetUserInfoAsync();
        if (savedUserInfo != null)
        {
            _currentUser = savedUserInfo;
        }

        return true;
    }

    public async Task<ApiResponse<LoginResponse>> LoginWithQRCodeAsync()
    {
        // 使用动态客户端类型
        var clientType = PlatformHelper.GetClientType();
        Dictionary<string, string>? parameters = null;
        // No query parameters are sent. The token response is returned as is and nothing is
        // stored.
        return await _apiService.GetAsync<LoginResponse>($"/api/1.0/{clientType}/1.0/token/", parameters);
    }

    public async Task<ApiResponse<QRCodeStatus>> CheckQRCodeStatusAsync(string uid, string sign, long time)
    {
        var parameters = new Dictionary<string, string>
        {
            { "uid", uid },
            { "sign", sign },
            { "time", time.ToString() }
        };

        // uid, sign and time go back as query parameters, with time as a decimal string. The
        // status is returned without changing the session.
        var response = await _apiService.GetAsync<QRCodeStatus>("/get/status/", parameters);

        return response;
    }

    public async Task<ApiResponse<QRCodeLoginResponse>> CompleteQRCodeLoginAsync(string uid)
    {
        // The device, device_id, network and os values match those sent by LoginWithPasswordAsync
        // and SubmitTwoStepVerificationCodeAsync.
        var data = new Dictionary<string, string>
        {
            { "account", uid },
            { "passwd", uid },
            { "device", "Windows Desktop" },
            { "device_id", GetDeviceId() },
            { "network", "5" },
            { "os", "Windows 10.0" }
        };

        // 使用动态客户端类型
        var clientType = PlatformHelper.GetClientType();
        // The path uses the client type from PlatformHelper, as every endpoint here with a
        // {clientType} segment does.
        var response = await _apiService.PostFormAsync<QRCodeLoginResponse>($"/app/1.0/{clientType}/1.0/login/qrcode", data);

        // Transport success alone stores nothing. The session is written only when State is 1 and
        // the payload has a cookie; any other response is returned unchanged.
        if (response.Success)
        {
            var responseData = response.Data;

            // 检查响应状态，state == 1 表示成功
            if (responseData?.State == 1)
            {
                // 保存Cookie
                if (responseData.Data?.Cookie != null)
                {
                    var cookie = responseData.Data.Cookie;
                    // Joins the four cookie fields into one header-style string, e.g. "UID=a;
                    // CID=b; SEID=c; KID=d". Every login path in this class builds the same
                    // format.
                    var cookieString = $"UID={cookie.UID}; CID={cookie.CID}; SEID={cookie.SEID}; KID={cookie.KID}";
                    
                    // 保存到API服务和设置
                    _apiService.SetCookie(cookieString);
                    // The cookie goes on the API service before it is saved, so requests made
                    // after this line use the new session.
                    await _settingsService.SaveCookieAsync(cookieString);
                    
                    // 构建用户信息
                    var userData = responseData.Data;
                    // Uses the numeric ID inside the cookie UID first and the response user_id
                    // second; see ExtractUserId.
                    var userId = ExtractUserId(cookie.UID, userData.User_Id);
                    
                    // Storage figures are 0 and VipExpireTime is DateTime.MinValue;
                    // GetUserInfoAsync is the method that fills them. When User_Name is null, the
                    // name comes from the ID: "100000001" gives "User10000000" and an empty ID
                    // gives "User". The avatar is the first non-null of the large, medium and
                    // small face URLs.
                    var userInfo = new UserInfo
                    {
                        UserId = userId,
                        UserName = userData.User_Name ?? (userId.Length > 0 ? $"User{userId.Substring(0, Math.Min(8, userId.Length))}" : "User"),
                        Email = userData.Email ?? string.Empty,
                        Mobile = userData.Mobile ?? string.Empty,
                        Avatar = userData.Face?.Face_L ?? userData.Face?.Face_M ?? userData.Face?.Face_S ?? string.Empty,
                        // 这些字段从UserData结构中不存在，设置为默认值
                        TotalSpace = 0,
                        UsedSpace = 0,
                        AvailableSpace = 0,
                        VipLevel = userData.Mark, // 使用 Mark 字段
                        VipExpireTime = DateTime.MinValue, // 无法从此响应直接获取
                        Cookie = cookieString
                    };
                    
                    _currentUser = userInfo;
                    // The same object is kept in memory and saved, so later changes to
                    // _currentUser's fields are not saved unless this or SaveUserInfoAsync runs
                    // again.
                    await _settingsService.SaveUserInfoAsync(userInfo);
                }
            }
        }

        return response;
    }

    /// <summary>
    /// Writes the absolute machine-name hash as uppercase hex padded to 12 digits. E.g. a hash of
    /// 255 gives "DEV0000000000FF".
    /// </summary>
    private string GetDeviceId()
    {
        // 基于机器名生成设备ID
        var mac = Environment.MachineName.GetHashCode();
        return $"DEV{Math.Abs(mac):X12}";
    }

    /// <summary>
    /// Returns the SHA-1 digest of the UTF-8 bytes as 40 lowercase hex characters, two per byte.
    /// </summary>
    private static string ComputeSha1Hash(string input)
    {
        using var sha1 = SHA1.Create();
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var hashBytes = sha1.ComputeHash(inputBytes);

        var sb = new StringBuilder(hashBytes.Length * 2);
        foreach (var b in hashBytes)
        {
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Fetches /user/info, rebuilds _currentUser from it with the cookie already on the API
    /// service, and saves it. If the call fails or the payload is null, it returns a failed
    /// response with the API error message and leaves _currentUser as it was.
    /// </summary>
    public async Task<ApiResponse<UserInfo>> GetUserInfoAsync()
    {
        var response = await _apiService.GetAsync<UserInfoResponse>("/user/info");
        
        if (response.Success && response.Data != null)
        {
            var apiData = response.Data;
            
            // 使用 Mark 字段判断 VIP 等级
            var vipLevel = apiData.Mark > 0 ? apiData.Mark : 0;
            
            // 如果 Mark 没有返回有效值，尝试从 _currentUser 获取（可能已在登录时保存）
            if (vipLevel == 0 && _currentUser != null && _currentUser.VipLevel > 0)
            {
                vipLevel = _currentUser.VipLevel;
            }
            
            // 最后尝试从旧的 Vip.Level 获取
            if (vipLevel == 0)
            {
                vipLevel = apiData.Vip?.Level ?? 0;
            }
            
            _currentUser = new UserInfo
            {
                UserId = apiData.UserId ?? string.Empty,
                UserName = apiData.UserName ?? string.Empty,
                Email = apiData.Email ?? string.Empty,
                Mobile = apiData.Mobile ?? string.Empty,
                Avatar = apiData.Avatar ?? string.Empty,
                TotalSpace = apiData.Space?.TotalSize ?? 0,
                UsedSpace = apiData.Space?.UsedSize ?? 0,
                AvailableSpace = (apiData.Space?.TotalSize ?? 0) - (apiData.Space?.UsedSize ?? 0),
                VipLevel = vipLevel,
                VipExpireTime = DateTimeOffset.FromUnixTimeSeconds(apiData.Vip?.ExpireTime ?? 0).DateTime,
                Cookie = _apiService.GetCookie() // 保留现有的cookie
            };

            // 保存到本地
            await _settingsService.SaveUserInfoAsync(_currentUser);

            return new ApiResponse<UserInfo> { Success = true, Data = _currentUser };
        }

        return new ApiResponse<UserInfo> { Success = false, ErrorMessage = response.ErrorMessage };
    }

    /// <summary>
    /// Ends the session in a set order. First it makes a server logout call and swallows any
    /// exception it throws. Then it clears the in-memory user, the chat session and the API cookie,
    /// and last the saved cookie, saved user info and cache. Local cleanup runs even if the server
    /// call throws.
    /// </summary>
    public async Task LogoutAsync()
    {
        // 调用API退出登录
        try
        {
            var clientType = PlatformHelper.GetClientType();
            await _apiService.GetAsync<LogoutResponse>($"/app/1.0/{clientType}/1.0/logout/logout");
        }
        catch (Exception)
        {
            // 忽略API调用失败，继续清理本地数据
        }

        // This is cleared before the awaits below, so GetCurrentUser returns null while the stored
        // data is still being removed.
        _currentUser = null;
        // 聊天会话属于这次登录，下次登录重新获取
        App.GetService<ISocialService>()?.ClearChatSession();

        // 清除Cookie
        _apiService.SetCookie(string.Empty);

        // 清除本地保存的所有用户数据
        await _settingsService.ClearCookieAsync();
        await _settingsService.ClearUserInfoAsync();
        await _cacheService.ClearAsync();
    }

    public UserInfo? GetCurrentUser()
    {
        return _currentUser;
    }

    /// <summary>
    /// Replaces the in-memory user and saves the same object; no server call is made.
    /// </summary>
    public async Task SaveUserInfoAsync(UserInfo userInfo)
    {
        _currentUser = userInfo;
        await _settingsService.SaveUserInfoAsync(userInfo);
    }

    /// <summary>
    /// Gets the ID from memory first, then from saved settings, and makes no network request. An
    /// empty UserId counts as missing in both places.
    /// </summary>
    public async Task<ApiResponse<string>> GetUserIdAsync()
    {
        if (_currentUser != null && !string.IsNullOrEmpty(_currentUser.UserId))
        {
            return new ApiResponse<string>
            {
                Success = true,
                Data = _currentUser.UserId
            };
        }

        // A saved record found here also becomes _currentUser, so the next call is answered from
        // memory.
        var savedUserInfo = await _settingsService.GetUserInfoAsync();
        if (savedUserInfo != null && !string.IsNullOrEmpty(savedUserInfo.UserId))
        {
            _currentUser = savedUserInfo;
            return new ApiResponse<string>
            {
                Success = true,
                Data = savedUserInfo.UserId
            };
        }

        return new ApiResponse<string>
        {
            Success = false,
            ErrorMessage = "无法获取用户ID"
        };
    }

    public async Task<ApiResponse<string>> GetUserKeyAsync()
    {
        var clientType = PlatformHelper.GetClientType();
        // The response is read as a raw JObject so that several field names can be tried.
        var response = await _apiService.GetAsync<Newtonsoft.Json.Linq.JObject>($"/{clientType}/user/info");

        if (response.Success && response.Data != null)
        {
            // Takes the first of userkey, user_key and key that exists in the object. If that
            // value turns into an empty string, the method fails and does not try the next name.
            var userKey = response.Data["userkey"]?.ToString()
                ?? response.Data["user_key"]?.ToString()
                ?? response.Data["key"]?.ToString();

            if (!string.IsNullOrEmpty(userKey))
            {
                return new ApiResponse<string>
                {
                    Success = true,
                    Data = userKey
                };
            }
        }

        return new ApiResponse<string>
        {
            Success = false,
            ErrorMessage = "无法获取UserKey"
        };
    }

    public async Task<ApiResponse<SendSmsResponse>> SendSmsCodeAsync(string phoneNumber, string? aliCaptcha = null, string? smsTemplate = null)
    {
        var tpl = smsTemplate ?? "login_from_sms";

        var data = new Dictionary<string, string>
        {
            { "mobile", phoneNumber },
            { "country", "CN" },
            { "tpl", tpl },
            { "is_yun", "0" },
            { "cv21", "2" }
        };

        // 如果提供了滑块验证码参数，添加到请求中
        if (!string.IsNullOrEmpty(aliCaptcha))
        {
            // The slider captcha value is added only when it is not empty, so null and "" behave
            // the same.
            data.Add("ali_captcha", aliCaptcha);
        }

        var clientType = PlatformHelper.GetClientType();
        // The SMS send result is returned unchanged; no session state is read or written.
        var response = await _apiService.PostFormAsync<SendSmsResponse>($"/app/1.0/{clientType}/1.0/code/sms/mobile", data);

        return response;
    }

    public async Task<ApiResponse<SmsLoginResponse>> LoginWithSmsCodeAsync(string phoneNumber, string smsCode)
    {
        // Unlike the password and two-step forms, this form has no device fields. The success
        // handling below follows the same rule as CompleteQRCodeLoginAsync.
        var data = new Dictionary<string, string>
        {
            { "code", smsCode },
            { "sso_mode", "1" },
            { "country", "CN" },
            { "account", phoneNumber }
        };

        var clientType = PlatformHelper.GetClientType();
        var response = await _apiService.PostFormAsync<SmsLoginResponse>($"/app/1.0/{clientType}/1.0/login/sms", data);

        if (response.Success)
        {
            var responseData = response.Data;

            if (responseData?.State == 1)
            {
                if (responseData.Data?.Cookie != null)
                {
                    var cookie = responseData.Data.Cookie;
                    var cookieString = $"UID={cookie.UID}; CID={cookie.CID}; SEID={cookie.SEID}; KID={cookie.KID}";
                    
                    _apiService.SetCookie(cookieString);
                    await _settingsService.SaveCookieAsync(cookieString);
                    
                    var userData = responseData.Data;
                    var userId = ExtractUserId(cookie.UID, userData.User_Id);
                    
                    var userInfo = new UserInfo
                    {
                        UserId = userId,
                        UserName = userData.User_Name ?? (userId.Length > 0 ? $"User{userId.Substring(0, Math.Min(8, userId.Length))}" : "User"),
                        Email = userData.Email ?? string.Empty,
                        Mobile = userData.Mobile ?? string.Empty,
                        Avatar = userData.Face?.Face_L ?? userData.Face?.Face_M ?? userData.Face?.Face_S ?? string.Empty,
                        TotalSpace = 0,
                        UsedSpace = 0,
                        AvailableSpace = 0,
                        VipLevel = userData.Mark,
                        VipExpireTime = DateTime.MinValue,
                        Cookie = cookieString
                    };
                    
                    _currentUser = userInfo;
                    await _settingsService.SaveUserInfoAsync(userInfo);
                }
            }
        }

        return response;
    }

    public async Task<ApiResponse<AccountLoginResponse>> LoginWithPasswordAsync(string account, string password, string? aliCaptcha = null)
    {
        // The password is sent as its SHA-1 hex digest, with cipher_ver 1, not as typed.
        var hashedPassword = ComputeSha1Hash(password);

        var data = new Dictionary<string, string>
        {
            { "account", account },
            { "passwd", hashedPassword },
            { "cipher_ver", "1" },
            { "device", "Windows Desktop" },
            { "device_id", GetDeviceId() },
            { "network", "5" },
            { "os", "Windows 10.0" }
        };

        if (!string.IsNullOrEmpty(aliCaptcha))
        {
            data.Add("ali_captcha", aliCaptcha);
        }

        var clientType = PlatformHelper.GetClientType();
        // A captcha given to this method is added to the form as in SendSmsCodeAsync.
        var response = await _apiService.PostFormAsync<AccountLoginResponse>($"/app/1.0/{clientType}/1.0/login/login", data);

        if (response.Success)
        {
            var responseData = response.Data;

            if (responseData?.State == 1)
            {
                if (responseData.Data?.Cookie != null)
                {
                    var cookie = responseData.Data.Cookie;
                    var cookieString = $"UID={cookie.UID}; CID={cookie.CID}; SEID={cookie.SEID}; KID={cookie.KID}";
                    
                    _apiService.SetCookie(cookieString);
                    await _settingsService.SaveCookieAsync(cookieString);
                    
                    var userData = responseData.Data;
                    var userId = ExtractUserId(cookie.UID, userData.User_Id);
                    
                    var userInfo = new UserInfo
                    {
                        UserId = userId,
                        UserName = userData.User_Name ?? (userId.Length > 0 ? $"User{userId.Substring(0, Math.Min(8, userId.Length))}" : "User"),
                        Email = userData.Email ?? string.Empty,
                        Mobile = userData.Mobile ?? string.Empty,
                        Avatar = userData.Face?.Face_L ?? userData.Face?.Face_M ?? userData.Face?.Face_S ?? string.Empty,
                        TotalSpace = 0,
                        UsedSpace = 0,
                        AvailableSpace = 0,
                        VipLevel = userData.Mark,
                        VipExpireTime = DateTime.MinValue,
                        Cookie = cookieString
                    };
                    
                    _currentUser = userInfo;
                    await _settingsService.SaveUserInfoAsync(userInfo);
                }
            }
        }

        return response;
    }

    public async Task<ApiResponse<LoginInfoResponse>> GetLoginInfoAsync()
    {
        var clientType = PlatformHelper.GetClientType();
        // Returns the login info response unchanged; no session state is read or written.
        return await _apiService.GetAsync<LoginInfoResponse>($"/app/1.0/{clientType}/1.0/login/info");
    }

    /// <summary>
    /// 绑定手机号（兼容风控流程）：在 login/sms 返回 20025 后调用此接口补全绑定
    /// 参数：mobile=国家码+手机号, country, code=短信验证码, 可选 token
    /// </summary>
    public async Task<ApiResponse<BindMobileResponse>> BindMobileAsync(string phoneNumber, string smsCode, string? token = null)
    {
        // mobile 传入国家码前缀 + 手机号，如 86...
        var data = new Dictionary<string, string>
        {
            { "mobile", phoneNumber },
            { "country", "CN" },
            { "code", smsCode }
     
        };

        // The token is sent only when it is not empty; without it the form holds just mobile,
        // country and code.
        if (!string.IsNullOrEmpty(token))
        {
            data.Add("token", token);
        }

        var clientType = PlatformHelper.GetClientType();
        var path = $"/app/1.0/{clientType}/1.0/user/bind_mobile";
        // The bind result is returned as is; this method sets no cookie and no user.
        return await _apiService.PostFormAsync<BindMobileResponse>(path, data);
    }

    /// <summary>
    /// 使用用户ID发送二级验证码（login_from_two_step 模板）
    /// </summary>
    public async Task<ApiResponse<TwoStepSendCodeResponse>> SendTwoStepVerificationCodeAsync(string userId)
    {
        // Only the template name and user ID are posted. SubmitTwoStepVerificationCodeAsync then
        // sends the code.
        var data = new Dictionary<string, string>
        {
            { "tpl", "login_from_two_step" },
            { "user_id", userId }
        };

        var clientType = PlatformHelper.GetClientType();
        return await _apiService.PostFormAsync<TwoStepSendCodeResponse>(
            $"/app/1.0/{clientType}/1.0/code/sms/login", data);
    }

    /// <summary>
    /// 提交二级验证码登陆（返回 VIP cookie）
    /// 需要先调用 SendTwoStepVerificationCodeAsync 发送验证码
    /// </summary>
    public async Task<ApiResponse<TwoStepLoginResponse>> SubmitTwoStepVerificationCodeAsync(string account, string smsCode)
    {
        // account 前面有国家号
        var data = new Dictionary<string, string>
        {
            { "account", account },  
            { "sms_code", smsCode },
            { "country", "CN" },
            { "device", "Windows Desktop" },
            { "device_id", GetDeviceId() },
            { "network", "5" },
            { "os", "Windows 10.0" }
        };

        var clientType = PlatformHelper.GetClientType();
        var response = await _apiService.PostFormAsync<TwoStepLoginResponse>(
            $"/app/1.0/{clientType}/1.0/login/vip", data);

        // The three tests are joined in one condition, but the rule matches the other logins:
        // transport success, State 1 and a non-null cookie.
        if (response.Success && response.Data?.State == 1 && response.Data.Data?.Cookie != null)
        {
            var cookie = response.Data.Data.Cookie;
            var cookieString = $"UID={cookie.UID}; CID={cookie.CID}; SEID={cookie.SEID}; KID={cookie.KID}";

            // From here the session handling is the same as in the other login paths: the API
            // cookie is set, then the cookie and UserInfo are saved.
            _apiService.SetCookie(cookieString);
            await _settingsService.SaveCookieAsync(cookieString);

            var userData = response.Data.Data;
            var userId = ExtractUserId(cookie.UID, userData.User_Id);

            var userInfo = new UserInfo
            {
                UserId = userId,
                UserName = userData.User_Name ?? (userId.Length > 0 ? $"User{userId.Substring(0, Math.Min(8, userId.Length))}" : "User"),
                Email = userData.Email ?? string.Empty,
                Mobile = userData.Mobile ?? string.Empty,
                Avatar = userData.Face?.Face_L ?? userData.Face?.Face_M ?? userData.Face?.Face_S ?? string.Empty,
                TotalSpace = 0,
                UsedSpace = 0,
                AvailableSpace = 0,
                VipLevel = userData.Mark,
                VipExpireTime = DateTime.MinValue,
                Cookie = cookieString
            };

            _currentUser = userInfo;
            await _settingsService.SaveUserInfoAsync(userInfo);
        }

        return response;
    }

    /// <summary>
    /// 根据 cookie 字段和登录响应推导 User_Id，始终返回字符串
    /// cookie 首段：常规格式 "100000001_1" 或新格式 "k_1-100000001"
    /// </summary>
    internal static string ExtractUserId(string? uid, int responseUserId = 0)
    {
        // Splits on the first underscore: "100000001_1" gives "100000001", "k_1-100000001" gives
        // "100000001" (the digits after the last '-'). A UID with no numeric ID falls through.
        if (!string.IsNullOrEmpty(uid))
        {
            // 旧格式 "100000001_1" → "100000001"；新格式 "k_1-100000001" → "100000001"
            var parts = uid.Split('_');
            // Any all-ASCII-digit first segment is returned at once, so "100000001_1" gives
            // "100000001". Segments after the second are never read.
            if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]) && parts[0].All(c => c >= '0' && c <= '9'))
                return parts[0];
            if (parts.Length > 1)
            {
                // LastIndexOf returns -1 when there is no '-', so the whole second segment is
                // tested. E.g. "k_42" gives "42", while "k_1-abc" fails the digit check and falls
                // through to the response ID.
                var tail = parts[1].Substring(parts[1].LastIndexOf('-') + 1);
                if (tail.Length > 0 && tail.All(c => c >= '0' && c <= '9'))
                    return tail;
            }
        }

        // 后备：响应体 user_id 字段
        return responseUserId > 0 ? responseUserId.ToString() : string.Empty;
    }
}
