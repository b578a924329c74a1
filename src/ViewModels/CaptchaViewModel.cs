/*
 * Builds a captcha page URL whose callback points at a local HTTP listener, then turns the solve
 * result into the string result of a task shared by all callers. The result can arrive in two
 * ways: through the listener's query string (HandleCallbackRequest) or through a JSON message
 * passed to HandleCaptchaResult; Cancel and SetResult can also complete it.
 * StartLocalCallbackServer and WaitForResultAsync both create the shared TaskCompletionSource on
 * first use, and because every path uses TrySetResult, only the first result reaches awaiting
 * callers. A separate chain (VerifyAliyunCaptcha → TryVerifyWithParams/TryVerifyWithGet →
 * ParseVerifyResponse) posts a token to the verify endpoint in several parameter layouts until one
 * yields a verify code. Cleanup stops the listener, which ends the request loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Text.Json;
using Talrovik.Views;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace Talrovik.ViewModels
{
    public partial class CaptchaViewModel : ObservableObject
    {
        private const string CaptchaBaseUrl = "https://captchaapi.115.com/";
        /// <summary>
        /// Port the listener binds to; the constructor embeds the same value in the callback URL,
        /// so the two cannot drift apart.
        /// </summary>
        private const int CallbackPort = 11515;
        private HttpListener? _httpListener;
        /// <summary>
        /// Shared by every result path; stays null until StartLocalCallbackServer or
        /// WaitForResultAsync creates it, and results that arrive before then complete no task.
        /// </summary>
        private TaskCompletionSource<string?>? _resultTaskSource;
        
        [ObservableProperty]
        private string? _errorMessage;
        
        public string? CaptchaUrl { get; private set; }
        public string? CaptchaToken { get; private set; }
        public bool IsSuccess { get; private set; }
        
        [ObservableProperty]
        private bool _isLoading = true;

        public CaptchaViewModel(string clientType, string scene)
        {
            // 构建本地回调URL
            var callbackUrl = $"http://localhost:{CallbackPort}/callback";
            
            // Only the callback is escaped; clientType and scene are inserted verbatim. With "web"
            // and "login" the URL ends
            // "client=web&scene=login&callback=http%3A%2F%2Flocalhost%3A11515%2Fcallback".
            CaptchaUrl = $"{CaptchaBaseUrl}?ac=ali_captcha&client={clientType}&scene={scene}&callback={Uri.EscapeDataString(callbackUrl)}";
        }

        // 启动本地HTTP服务器接收验证码结果
        public void StartLocalCallbackServer()
        {
            try
            {
                // 确保TaskCompletionSource已初始化
                if (_resultTaskSource == null)
                {
                    // Created here as well as in WaitForResultAsync, so these two calls can happen
                    // in either order and still share one task.
                    _resultTaskSource = new TaskCompletionSource<string?>();
                }
                
                _httpListener = new HttpListener();
                _httpListener.Prefixes.Add($"http://localhost:{CallbackPort}/");
                // Start throws if the port is already taken; the outer catch then records
                // ErrorMessage, and the task stays pending until another path completes it.
                _httpListener.Start();

                // 异步处理请求
                Task.Run(async () =>
                {
                    try
                    {
                        // Requests are handled one at a time, since each is awaited before the
                        // next GetContextAsync. Every request under the prefix is treated as a
                        // callback, whatever its path.
                        while (_httpListener != null && _httpListener.IsListening)
                        {
                            try
                            {
                                // When Cleanup aborts the listener, this pending call faults with
                                // one of the two exceptions below, which ends the loop.
                                var context = await _httpListener.GetContextAsync();
                                await HandleCallbackRequest(context);
                            }
                            catch (HttpListenerException)
                            {
                                // 正常关闭
                                return;
                            }
                            catch (ObjectDisposedException)
                            {
                                // 正常关闭
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = "启动本地服务器失败: " + ex.Message;
            }
        }

        // 处理回调请求
        private async Task HandleCallbackRequest(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var response = context.Response;
                
                // 获取查询参数
                var queryParams = request.QueryString;

                // Only the exact lowercase string "true" counts as success; a missing parameter
                // gives null and therefore failure.
                var success = queryParams["success"] == "true";
                var token = queryParams["token"];
                var message = queryParams["message"];

                // 返回HTML页面（如果失败则提供重试链接）
                var html = success 
                    ? "<html><body style='font-family:Arial;text-align:center;padding:50px;'><h2 style='color:green;'>✓ 验证成功</h2><p>窗口即将关闭...</p><script>setTimeout(() => window.close(), 1500);</script></body></html>"
                    : $"<html><body style='font-family:Arial;text-align:center;padding:50px;'><h2 style='color:red;'>✗ 验证失败</h2><p>{WebUtility.HtmlEncode(message ?? "未知错误")}</p><p><a href='{WebUtility.HtmlEncode(CaptchaUrl)}'>重新验证</a></p></body></html>";

                // The body is encoded to UTF-8 first so ContentLength64 can be set to the exact
                // byte count before writing.
                var buffer = System.Text.Encoding.UTF8.GetBytes(html);
                response.ContentLength64 = buffer.Length;
                response.ContentType = "text/html; charset=utf-8";
                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                // The response is closed before the result is published, so the browser gets its
                // page whether or not an awaiting caller resumes first.
                response.Close();

                // 处理结果
                if (success && !string.IsNullOrEmpty(token))
                {
                    // Success also requires a non-empty token; success=true without a token takes
                    // the failure branch.
                    CaptchaToken = token;
                    IsSuccess = true;
                    _resultTaskSource?.TrySetResult(token);
                }
                else
                {
                    IsSuccess = false;
                    // The first failed callback completes the task with null. A later success
                    // through the retry link still updates CaptchaToken and IsSuccess, but
                    // TrySetResult cannot change the task's result.
                    _resultTaskSource?.TrySetResult(null);
                }
            }
            catch (Exception)
            {
            }
        }

        // 处理网页传回的验证结果消息
        public async void HandleCaptchaResult(string jsonMessage)
        {
            try
            {
                // Default System.Text.Json deserialization matches property names
                // case-sensitively, so the keys must be exactly "type", "success",
                // "captchaVerifyParam" and so on. A JSON null literal yields null and is ignored.
                var result = JsonSerializer.Deserialize<CaptchaResult>(jsonMessage);
                // Messages of any other type are dropped silently, leaving the task pending.
                if (result?.type == "captcha_result")
                {
                    if (result.success && !string.IsNullOrEmpty(result.captchaVerifyParam))
                    {
                        CaptchaToken = result.captchaVerifyParam;
                        IsSuccess = true;
                        _resultTaskSource?.TrySetResult(result.captchaVerifyParam);
                    }
                    else
                    {
                        IsSuccess = false;
                        ErrorMessage = result.message ?? "验证失败";
                        _resultTaskSource?.TrySetResult(null);
                    }
                }
            }
            catch (Exception)
            {
                // Malformed JSON is reported and completes the task with null, the same as an
                // explicit failure.
                ErrorMessage = "解析验证结果失败";
                _resultTaskSource?.TrySetResult(null);
            }
        }

        /// <summary>
        /// Property names are lowercase or camelCase to match the incoming JSON keys exactly.
        /// </summary>
        private class CaptchaResult
        {
            public string? type { get; set; }
            public bool success { get; set; }
            public string? captchaVerifyParam { get; set; }
            public long timestamp { get; set; }
            public string? message { get; set; }
            public string? code { get; set; }
        }

        // 阿里云验证码验证响应
        private class AliVerifyResponse
        {
            public bool state { get; set; }
            /// <summary>
            /// If the server sends code as a string, deserializing into int throws, and
            /// ParseVerifyResponse returns null.
            /// </summary>
            public int code { get; set; }
            public string? message { get; set; }
            /// <summary>
            /// Declared as object, so the payload deserializes as a JsonElement;
            /// ParseVerifyResponse re-serializes it to read the inner fields.
            /// </summary>
            public object? data { get; set; }
        }

        private class AliVerifyResponseData
        {
            public bool verify_result { get; set; }
            public string? verify_code { get; set; }
        }

        /// <summary>
        /// Tries up to eight request layouts in a fixed order and returns the first non-null verify
        /// code, or null when all fail. With a 30-second timeout per request, the worst case is
        /// eight timeouts, or about 240 seconds.
        /// </summary>
        private async Task<string?> VerifyAliyunCaptcha(string verifyParam, string scene = "sms_login")
        {
            try
            {
                // 解码Base64，如果解码失败则直接使用原字符串
                string decodedJson;
                try
                {
                    // A parameter that is not valid Base64 throws here and is used unchanged.
                    // Decoded bytes that are not valid UTF-8 become replacement characters rather
                    // than an error.
                    var bytes = Convert.FromBase64String(verifyParam);
                    decodedJson = System.Text.Encoding.UTF8.GetString(bytes);
                }
                catch
                {
                    decodedJson = verifyParam; // 如果不是Base64，直接使用原参数
                }
                
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);
                
                // 尝试方式1: 直接使用原参数
                var result = await TryVerifyWithParams(client, new Dictionary<string, string>
                {
                    ["verify"] = verifyParam,
                    ["scene"] = scene
                });
                if (result != null) return result;
                
                // 尝试方式2: 使用解码后的JSON
                result = await TryVerifyWithParams(client, new Dictionary<string, string>
                {
                    ["verify"] = decodedJson,
                    ["scene"] = scene
                });
                if (result != null) return result;
                
                // 尝试方式3: 解析JSON并分别传参
                try
                {
                    // Succeeds only when the decoded text is a top-level JSON object; anything
                    // else throws and skips this attempt.
                    var jsonDoc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(decodedJson);
                    if (jsonDoc != null)
                    {
                        var formData = new Dictionary<string, string>
                        {
                            ["scene"] = scene
                        };
                        
                        foreach (var kvp in jsonDoc)
                        {
                            string strVal;
                            if (kvp.Value.ValueKind != System.Text.Json.JsonValueKind.String)
                            {
                                // Non-string values keep their JSON text, so a number 42 is sent
                                // as "42".
                                strVal = kvp.Value.ToString();
                            }
                            else
                            {
                                strVal = kvp.Value.GetString() ?? "";
                            }
                            // A "scene" key in the JSON overwrites the scene argument set above,
                            // because this assignment comes later.
                            formData[kvp.Key] = strVal;
                        }
                        
                        result = await TryVerifyWithParams(client, formData);
                        if (result != null) return result;
                    }
                }
                catch (Exception)
                {
                }
                
                // 尝试方式4: 使用captcha_verify_param参数名
                result = await TryVerifyWithParams(client, new Dictionary<string, string>
                {
                    ["captcha_verify_param"] = verifyParam,
                    ["scene"] = scene
                });
                if (result != null) return result;
                
                // 尝试方式5: 使用完整的表单参数
                result = await TryVerifyWithParams(client, new Dictionary<string, string>
                {
                    ["verify"] = verifyParam,
                    ["scene"] = scene,
                    ["client"] = "web"
                });
                if (result != null) return result;
                
                // 尝试方式6: GET请求
                result = await TryVerifyWithGet(client, new Dictionary<string, string>
                {
                    ["verify"] = verifyParam,
                    ["scene"] = scene
                });
                if (result != null) return result;
                
                // 尝试方式7: 不带scene参数
                result = await TryVerifyWithParams(client, new Dictionary<string, string>
                {
                    ["verify"] = verifyParam
                });
                if (result != null) return result;

                // 尝试方式8: 直接提交常见字段（token/certifyId/sig/sessionId）
                try
                {
                    var jsonDoc2 = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(decodedJson);
                    // This layout is tried only when certifyId is present. GetString throws on a
                    // non-string value, and the catch below then skips this attempt.
                    if (jsonDoc2 != null && jsonDoc2.ContainsKey("certifyId"))
                    {
                        // sessionId and token are both filled from certifyId; sig comes from
                        // securityToken, or is empty if that key is absent.
                        var form = new Dictionary<string, string>
                        {
                            ["sessionId"] = jsonDoc2.ContainsKey("certifyId") ? jsonDoc2["certifyId"].GetString() ?? "" : "",
                            ["sig"] = jsonDoc2.ContainsKey("securityToken") ? jsonDoc2["securityToken"].GetString() ?? "" : "",
                            ["token"] = jsonDoc2.ContainsKey("certifyId") ? jsonDoc2["certifyId"].GetString() ?? "" : "",
                            ["scene"] = scene
                        };
                        result = await TryVerifyWithParams(client, form);
                        if (result != null) return result;
                    }
                }
                catch (Exception)
                {
                }
                
                // 所有方式都失败
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        // 尝试使用POST请求验证
        private async Task<string?> TryVerifyWithParams(HttpClient client, Dictionary<string, string> formData)
        {
            try
            {
                var formContent = new FormUrlEncodedContent(formData);
                
                var response = await client.PostAsync(
                    "https://captchaapi.115.com/?ac=ali_vali",
                    formContent
                );
                
                // Non-2xx statuses return null so the caller moves on to the next layout; network
                // errors and timeouts do the same through the catch.
                if (!response.IsSuccessStatusCode)
                {
                    return null; // 请求失败，继续尝试下一种方式
                }
                
                var responseText = await response.Content.ReadAsStringAsync();
                
                return ParseVerifyResponse(responseText);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        // 尝试使用GET请求验证
        private async Task<string?> TryVerifyWithGet(HttpClient client, Dictionary<string, string> queryParams)
        {
            try
            {
                // Keys and values are escaped separately, so {verify: "a b", scene: "x"} becomes
                // "verify=a%20b&scene=x".
                var queryString = string.Join("&", queryParams.Select(kvp =>
                    $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value)}"));
                
                var requestUrl = $"https://captchaapi.115.com/?ac=ali_vali&{queryString}";
                
                var response = await client.GetAsync(requestUrl);
                
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                
                var responseText = await response.Content.ReadAsStringAsync();
                
                return ParseVerifyResponse(responseText);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        // 解析验证响应
        private string? ParseVerifyResponse(string responseText)
        {
            try
            {
                // Non-JSON bodies throw and fall through to the outer catch, returning null.
                var response = JsonSerializer.Deserialize<AliVerifyResponse>(responseText);
                
                if (response == null)
                {
                    return null;
                }
                
                // 检查state字段
                if (response.state)
                {
                    try
                    {
                        // Round-trips data through JSON text so it can be read as the typed inner
                        // shape; a null data field serializes to "null" and deserializes to null.
                        var dataElement = JsonSerializer.Deserialize<AliVerifyResponseData>(
                            JsonSerializer.Serialize(response.data));
                        
                        // 检查verify_result和verify_code
                        if (dataElement?.verify_result == true && !string.IsNullOrEmpty(dataElement.verify_code))
                        {
                            return dataElement.verify_code;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Task<string?> WaitForResultAsync()
        {
            // 确保TaskCompletionSource已初始化
            if (_resultTaskSource == null)
            {
                // Call this or StartLocalCallbackServer before a result can arrive. Otherwise
                // HandleCaptchaResult and the callback set CaptchaToken, but the null-conditional
                // TrySetResult completes nothing.
                _resultTaskSource = new TaskCompletionSource<string?>();
            }
            
            return _resultTaskSource.Task;
        }

        [RelayCommand]
        private void Reload()
        {
            // Resets only the view flags; an already completed task stays completed.
            IsLoading = true;
            ErrorMessage = null;
        }

        [RelayCommand]
        private void Cancel()
        {
            SetResult(null);
        }

        /// <summary>
        /// A non-null result completes the task but changes neither IsSuccess nor CaptchaToken;
        /// only null sets IsSuccess to false.
        /// </summary>
        public void SetResult(string? result)
        {
            if (result == null)
            {
                IsSuccess = false;
            }
            _resultTaskSource?.TrySetResult(result);
        }

        // 清理资源
        public void Cleanup()
        {
            // Runs on a background thread and is not awaited, so the port may still be bound
            // briefly after this returns. Cleanup does not complete the result task.
            Task.Run(() =>
            {
                try
                {
                    if (_httpListener != null)
                    {
                        // Abort makes the loop's pending GetContextAsync fault, which the loop
                        // treats as shutdown.
                        _httpListener.Abort();
                        _httpListener.Stop();
                        _httpListener.Close();
                        _httpListener = null;
                    }
                }
                catch 
                {
                }
            });
        }
    }
}
