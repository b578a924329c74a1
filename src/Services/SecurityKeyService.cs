/*
 * Handles the security-key flow against remote endpoints: it asks whether a key must be entered,
 * checks a typed password, and reads the key's status, remaining time and error count. A
 * successful check hands back a token that is held in memory with a 15-minute expiry and also
 * written to settings in the background. Every remote call catches all exceptions and returns a
 * negative or zero result, so any failure looks the same as "no" to callers. The in-memory fields
 * are the values that GetToken, IsTokenExpired and NeedVerifyAgain report.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Talrovik.Models;
using Talrovik.Helpers;

namespace Talrovik.Services
{
    /// <summary>
    /// 密钥功能服务
    /// </summary>
    public class SecurityKeyService : ISecurityKeyService
    {
        private readonly IApiService _apiService;
        private readonly IAuthService _authService;
        private readonly ISettingsService _settingsService;
        private readonly IAppConfigService _configService;

        /// <summary>
        /// Settings keys for the persisted token, its expiry and the re-verify flag.
        /// </summary>
        private const string TokenKey = "SecurityKeyToken";
        private const string RemainTimeKey = "SecurityKeyRemainTime";
        private const string NeedVerifyKey = "SecurityKeyNeedVerify";

        /// <summary>
        /// In-memory copies that GetToken and IsTokenExpired read; SaveToken and ClearToken set
        /// them.
        /// </summary>
        private string? _cachedToken;
        private DateTime? _cachedRemainTime;
        private bool _needVerifyAgain = true;
        /// <summary>SaveToken's background write; the settings file takes one writer at a time.</summary>
        private Task _tokenSave = Task.CompletedTask;

        public bool NeedVerifyAgain => _needVerifyAgain;

        public SecurityKeyService(
            IApiService apiService,
            IAuthService authService,
            ISettingsService settingsService,
            IAppConfigService configService)
        {
            _apiService = apiService;
            _authService = authService;
            _settingsService = settingsService;
            _configService = configService;
            _needVerifyAgain = true;
        }

        /// <summary>
        /// 判断是否需要输入密钥
        /// </summary>
        public async Task<bool> JudgeNeedCheckSecurityPassword(string type)
        {
            try
            {
                // 使用 webapi 检查端点
                const string url = "https://my.soldato.com/proapi/3.0/index.php";

                // 获取 token
                string token = GetToken();

                // method travels with the other parameters: GetAsync appends them after a "?" of
                // its own, so a query already in the URL would swallow the first of them.
                var parameters = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["method"] = "check_secret_token",
                    ["token"] = token,
                    ["client"] = "windows",
                    ["column"] = type
                };

                // The token is the in-memory one from GetToken, which is an empty string until a
                // verify has succeeded in this instance.
                var response = await _apiService.GetAsync<NeedSecurityPasswordResponse>(url, parameters);
                
                // A failed or empty response means no prompt, and so does the catch below, so
                // errors never ask the user for the key.
                if (!response.Success || response.Data == null)
                {
                    return false;
                }

                // En 为 0 时无需输入密钥
                if (response.Data.En == 0)
                {
                    // For example, En = 1 and NeedPasswd = 1 gives true, while En = 1 and
                    // NeedPasswd = 0 gives false.
                    return false;
                }

                // en>0且needpasswd为1时需要输入密钥
                return response.Data.NeedPasswd > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 验证密钥
        /// </summary>
        public async Task<(bool success, string? token, int remainTime)> VerifySecurityKey(string password, bool needSave = true)
        {
            try
            {
                // 获取配置
                var config = _configService.GetApiConfig();
                
                // 构建URL
                string passportBaseUrl = config.PassportApiBaseUrl;
                string clientType = PlatformHelper.GetClientType();
                // The base URL comes from configuration and the client type from the platform, so
                // the same endpoint path is used on every platform.
                string url = $"{passportBaseUrl}/app/1.0/{clientType}/1.0/user/security_key_check";

                // 加密密码
                string passwdHash = ComputeMd5Hash(password);

                // 构建表单数据
                var formData = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["passwd"] = passwdHash
                };

                // 使用带Cookie的Post请求
                var response = await _apiService.PostFormAsync<SecurityKeyCheckResponse>(url, formData);

                // Both the response wrapper and its inner data must be present; a server reply
                // without inner data counts as a wrong password.
                if (!response.Success || response.Data?.Data == null)
                {
                    return (false, null, 0);
                }

                string? token = response.Data.Data.Token;

                // 缓存Token
                if (needSave && !string.IsNullOrEmpty(token))
                {
                    // The token expires 15 minutes from now; this matches the 900 seconds returned
                    // below.
                    var remainTime = DateTime.Now.AddMinutes(15);
                    // SaveToken updates the memory fields at once and starts the disk write in the
                    // background.
                    SaveToken(token, remainTime);
                    _needVerifyAgain = false;
                    // Waits for the token and expiry writes before writing the flag, so all three
                    // values are on disk when this method returns.
                    await _tokenSave;
                    await _settingsService.SaveSettingAsync(NeedVerifyKey, false);
                }

                // Success is reported with the token even when needSave is false or the token is
                // empty; nothing is cached in those cases.
                return (true, token, 900); // 15分钟有效期
            }
            catch (Exception)
            {
                return (false, null, 0);
            }
        }
        /// <summary>
        /// 获取密钥状态
        /// </summary>
        public async Task<(bool isSet, bool isNew)> GetSecurityKeyStatus()
        {
            try
            {
                var userInfo = await _settingsService.GetUserInfoAsync();
                // Without stored user info there is no user id to send, so the status is reported
                // as not set and not new.
                if (userInfo == null)
                {
                    return (false, false);
                }

                var config = _configService.GetApiConfig();
                string passportBaseUrl = config.PassportApiBaseUrl;
                string clientType = PlatformHelper.GetClientType();
                string url = $"{passportBaseUrl}/app/1.0/{clientType}/1.0/user/security_key_status";

                var parameters = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["user_id"] = userInfo.UserId
                };

                var response = await _apiService.GetAsync<SecurityKeyStatusResponse>(url, parameters);
                
                if (!response.Success || response.Data?.Data == null)
                {
                    return (false, false);
                }

                return (response.Data.Data.IsSet, response.Data.Data.IsNew);
            }
            catch (Exception)
            {
                return (false, false);
            }
        }

        /// <summary>
        /// 获取密钥剩余时间
        /// </summary>
        public async Task<int> GetSecurityKeyRemainingTime()
        {
            try
            {
                // 获取配置
                var config = _configService.GetApiConfig();
                
                // 构建URL
                string passportBaseUrl = config.PassportApiBaseUrl;
                string clientType = PlatformHelper.GetClientType();
                string url = $"{passportBaseUrl}/app/1.0/{clientType}/1.0/user/security_key_remaining_time";

                // 使用带Cookie的GET请求
                var response = await _apiService.GetAsync<SecurityKeyRemainingTimeResponse>(url, null);

                if (!response.Success || response.Data?.Data == null)
                {
                    return 0;
                }

                // The value is passed through exactly as the server sent it; a failure anywhere
                // gives 0.
                return response.Data.Data.RemainingTime;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 检查错误次数
        /// </summary>
        public async Task<int> CheckSecurityKeyErrorTimes()
        {
            try
            {
                var config = _configService.GetApiConfig();
                string passportBaseUrl = config.PassportApiBaseUrl;
                string clientType = PlatformHelper.GetClientType();
                string url = $"{passportBaseUrl}/app/1.0/{clientType}/1.0/user/security_key_error_times";

                // 使用带Cookie的GET请求
                var response = await _apiService.GetAsync<object>(url, null);

                if (!response.Success || response.Data == null)
                {
                    return 0;
                }

                // 解析错误次数
                dynamic data = response.Data;
                // A missing data or times member falls back to 0. A shape the dynamic binder
                // cannot resolve throws, and the catch also turns that into 0.
                int errorTimes = (int)(data.data?.times?.Value ?? 0);
                return errorTimes;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取Token
        /// </summary>
        public string GetToken()
        {
            // Gives callers an empty string instead of null when no token is held.
            if (_cachedToken != null)
            {
                return _cachedToken;
            }
            return string.Empty;
        }

        /// <summary>
        /// 保存Token
        /// </summary>
        public void SaveToken(string token, DateTime remainTime)
        {
            // Memory is updated before the write starts, so GetToken and IsTokenExpired see the
            // new values immediately.
            _cachedToken = token;
            _cachedRemainTime = remainTime;
            // 异步保存，不阻塞调用方
            _tokenSave = Task.Run(async () =>
            {
                await _settingsService.SaveSettingAsync(TokenKey, token);
                // The expiry is stored as a round-trip ("O") string, so its date, time and kind
                // are kept as text.
                await _settingsService.SaveSettingAsync(RemainTimeKey, remainTime.ToString("O"));
            });
        }

        /// <summary>
        /// 清除Token
        /// </summary>
        public void ClearToken()
        {
            // Clearing both fields makes GetToken return an empty string and IsTokenExpired return
            // true.
            _cachedToken = null;
            _cachedRemainTime = null;
            _needVerifyAgain = true;
            // The writes run in the background and are not awaited. Saving null removes each key
            // from the settings file, and the flag is saved as true.
            _ = Task.Run(async () =>
            {
                await _settingsService.SaveSettingAsync<string?>(TokenKey, null);
                await _settingsService.SaveSettingAsync<string?>(RemainTimeKey, null);
                await _settingsService.SaveSettingAsync(NeedVerifyKey, true);
            });
        }

        /// <summary>
        /// 检查Token是否过期
        /// </summary>
        public bool IsTokenExpired()
        {
            // No expiry held, whether never set or cleared, counts as expired.
            if (!_cachedRemainTime.HasValue)
            {
                return true;
            }
            // Uses >=, so a token saved at 10:00 is expired from exactly 10:15:00.
            return DateTime.Now >= _cachedRemainTime.Value;
        }

        /// <summary>
        /// 标记需要重新验证
        /// </summary>
        public void MarkNeedVerifyAgain()
        {
            _needVerifyAgain = true;
            // Memory changes at once; the persisted flag is written in the background and not
            // awaited.
            _ = Task.Run(() => _settingsService.SaveSettingAsync(NeedVerifyKey, true));
        }

        /// <summary>
        /// MD5加密
        /// </summary>
        private string ComputeMd5Hash(string input)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(bytes);
            // BitConverter gives dash-separated uppercase pairs; removing the dashes and lowering
            // the case turns the 16-byte hash into 32 lowercase hex characters.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
