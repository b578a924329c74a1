/*
 * Sends HTTP requests to a group of related web APIs and turns each reply into an ApiResponse,
 * keeping one shared cookie string as the login session. Callers either name an ApiServer, whose
 * base URL GetServerUrl supplies, or pass a bare endpoint, whose host DetermineBaseUrl picks from
 * substrings of its path. Relative endpoints are appended to that base. Each send path attaches
 * the stored cookie through AddCookieHeader, except QR-code status polling, and sends through a
 * single HttpClient that neither follows redirects nor stores cookies. The reply then goes to one
 * of the two ProcessResponse overloads, which merge Set-Cookie values back into the stored cookie,
 * follow redirects by hand, and raise SessionExpired when a redirect to the home page or errno
 * 990001 shows the login is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Config;
using Talrovik.Helpers;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// The class has two families of send methods. The ApiServer overloads route through the
    /// private *Internal methods and the server-aware ProcessResponse. The string-only overloads
    /// build their own requests and use the URL-based ProcessResponse. Both families share _cookie
    /// and the same HttpClient.
    /// </summary>
    public class ApiService : IApiService
    {
        /// <summary>
        /// Created once in the constructor and used for every request and every followed redirect.
        /// Its handler has cookies and auto-redirects turned off, so _cookie and ProcessResponse
        /// carry that work.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IAppConfigService _configService;
        /// <summary>
        /// Holds the whole session as a "name=value; name=value" string. SetCookie replaces it
        /// outright, UpdateCookie merges server-sent values into it, and AddCookieHeader sends it
        /// on each request whenever it is non-empty.
        /// </summary>
        private string _cookie = string.Empty;
        
        // 默认API URL常量（当无法加载配置时使用）
        private const string QRCodeApiUrl = "https://qrcodeapi.115.com";
        /// <summary>
        /// These hosts are fixed, while the three base URLs below are read from configuration.
        /// </summary>
        private const string LifeApiUrl = "https://life.115.com";
        private const string WebUrl = "https://115.com"; // Web接口URL
        private const string ContactsApiUrl = "https://ictxl.115.com"; // 通讯录API
        private const string SmsBackupApiUrl = "https://smsbackup.115.com"; // 短信备份API
        private const string BookmarkApiUrl = "https://bookmark.115.com"; // 书签API
        
        // 从配置服务获取当前的API base URL
        private string BaseUrl => _configService.GetApiConfig().WebApiBaseUrl;
        /// <summary>
        /// Like BaseUrl, this reads GetApiConfig on every access, so a configuration change takes
        /// effect on the next request without rebuilding the service.
        /// </summary>
        private string PassportUrl => _configService.GetApiConfig().PassportApiBaseUrl;
        private string ProApiUrl => _configService.GetApiConfig().ProApiBaseUrl;
        
        /// <summary>
        /// Raised by both ProcessResponse overloads when a reply shows that the login has been
        /// lost. Listeners are invoked synchronously on the thread that is processing the response.
        /// </summary>
        public event EventHandler? SessionExpired;

        /// <summary>
        /// Builds the single HttpClient. The timeout and User-Agent are read from configuration
        /// here, only once, so later configuration changes do not alter them.
        /// </summary>
        public ApiService(IAppConfigService configService)
        {
            _configService = configService;
            
            // Turning off AllowAutoRedirect lets ProcessResponse see 301 and 302 replies and treat
            // a redirect to the home page as a logout. Turning off UseCookies makes the manually
            // managed Cookie header the only cookie source.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = true,
                Proxy = null // 使用系统代理
            };
            
            // For example, a RequestTimeoutSeconds of 30 gives every send, including followed
            // redirects, a 30-second limit.
            var apiConfig = _configService.GetApiConfig();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(apiConfig.RequestTimeoutSeconds)
            };
            
            // 设置完整的请求头（模拟Windows客户端）
            var userAgent = Talrovik.Helpers.PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version);
            // These default headers go out on every request, in addition to whatever headers each
            // send method adds to its own request.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
            Talrovik.Helpers.LogHelper.LogInfo($"ApiService User-Agent: {userAgent}");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");
            _httpClient.DefaultRequestHeaders.Add("Accept-Language", "zh-CN,zh;q=0.9,en;q=0.8");
        }

        /// <summary>
        /// Replaces the entire stored cookie string, discarding any values that UpdateCookie merged
        /// in earlier. An empty string makes AddCookieHeader skip the header and log a warning.
        /// </summary>
        public void SetCookie(string cookie)
        {
            _cookie = cookie;
        }

        /// <summary>
        /// Returns the current merged cookie string, including any values updated from Set-Cookie
        /// headers since SetCookie was last called.
        /// </summary>
        public string GetCookie()
        {
            return _cookie;
        }


        // ==================== 双API支持 - 根据Server类型自动选择URL ====================

        private string GetServerUrl(ApiServer server)
        {
            // WebApi, Passport and ProApi come from configuration, and the remaining servers use
            // the constants. Any enum value not listed here falls back to the WebApi base URL.
            return server switch
            {
                ApiServer.WebApi => BaseUrl,
                ApiServer.Passport => PassportUrl,
                ApiServer.ProApi => ProApiUrl,
                ApiServer.QRCode => QRCodeApiUrl,
                ApiServer.Life => LifeApiUrl,
                ApiServer.Web => WebUrl,
                ApiServer.Contacts => ContactsApiUrl,
                ApiServer.SmsBackup => SmsBackupApiUrl,
                ApiServer.Bookmark => BookmarkApiUrl,
                _ => BaseUrl
            };
        }

        /// <summary>
        /// Part of the server-aware family. The result of the chosen ApiServer decides whether
        /// cookies are sent and whether a lost login raises SessionExpired.
        /// </summary>
        public async Task<ApiResponse<T>> GetAsync<T>(ApiServer server, string endpoint, Dictionary<string, string>? parameters = null)
        {
            var baseUrl = GetServerUrl(server);
            // Any endpoint that begins with "http" is used unchanged. Anything else is
            // concatenated directly to the base URL, so the endpoint is expected to start with
            // "/".
            var url = endpoint.StartsWith("http") ? endpoint : baseUrl + endpoint;
            return await GetAsyncInternal<T>(url, parameters, server);
        }

        public async Task<ApiResponse<T>> PostAsync<T>(ApiServer server, string endpoint, object? body = null)
        {
            var baseUrl = GetServerUrl(server);
            var url = endpoint.StartsWith("http") ? endpoint : baseUrl + endpoint;
            return await PostAsyncInternal<T>(url, body, server);
        }

        /// <summary>
        /// Sends a raw byte body. The contentType argument may carry one parameter, such as
        /// "text/plain; charset=utf-8", which PostBytesAsyncInternal splits into the media type and
        /// that parameter.
        /// </summary>
        public async Task<ApiResponse<T>> PostAsync<T>(ApiServer server, string endpoint, byte[] data, string contentType = "application/octet-stream")
        {
            var baseUrl = GetServerUrl(server);
            var url = endpoint.StartsWith("http") ? endpoint : baseUrl + endpoint;
            return await PostBytesAsyncInternal<T>(url, data, contentType, server);
        }

        /// <summary>
        /// Unlike the other server-aware sends, the form path always adds Referer and Origin
        /// headers, inside PostFormAsyncInternal.
        /// </summary>
        public async Task<ApiResponse<T>> PostFormAsync<T>(ApiServer server, string endpoint, Dictionary<string, string> formData)
        {
            var baseUrl = GetServerUrl(server);
            var url = endpoint.StartsWith("http") ? endpoint : baseUrl + endpoint;
            return await PostFormAsyncInternal<T>(url, formData, server);
        }

        // 向后兼容的方法（根据端点自动选择URL）
        public async Task<ApiResponse<T>> GetAsync<T>(string endpoint, Dictionary<string, string>? parameters = null)
        {
            try
            {
                // The host comes from DetermineBaseUrl's path rules rather than from an ApiServer,
                // and the query string is appended by BuildUrl.
                var url = BuildUrl(endpoint, parameters);
                LogHelper.LogInfoWithUrl("GET request", url);

                // Endpoint substrings decide the extra headers below. One endpoint can match more
                // than one block, and each matching block adds its headers in turn.
                var request = new HttpRequestMessage(HttpMethod.Get, url);

                // 二维码状态轮询不带cookie
                if (!endpoint.Contains("/get/status"))
                {
                    AddCookieHeader(request);
                }

                // Referer is set only once even when an endpoint matches several of these
                // checks, for example "/api/1.0/" together with "/backup/".
                if (endpoint.Contains("/get/status") || endpoint.Contains("/api/1.0/"))
                {
                    request.Headers.Add("Referer", "https://115.com/");
                }

                // 提取相关接口需要浏览器风格的请求头
                if (endpoint.Contains("/push_extract") || endpoint.Contains("/extract_info") || endpoint.Contains("/add_extract_file"))
                {
                    // Setting Referrer through the property replaces any Referer that an earlier
                    // block already added, rather than adding a second one.
                    request.Headers.Referrer = new Uri("https://115.com/");
                    request.Headers.Add("Origin", WebUrl);
                    request.Headers.Add("Accept", "application/json, text/plain, */*");
                    if (!request.Headers.Contains("User-Agent"))
                    {
                        request.Headers.Add("User-Agent", PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version));
                    }
                }

                // 备份相关接口
                if (endpoint.Contains("/backup/"))
                {
                    request.Headers.Referrer = new Uri("https://115.com/");
                    request.Headers.Add("Origin", WebUrl);
                    request.Headers.Add("Accept", "application/json, text/plain, */*");
                    if (!request.Headers.Contains("User-Agent"))
                    {
                        request.Headers.Add("User-Agent", PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version));
                    }
                }

                // 视频接口使用移动端User-Agent
                if (endpoint.Contains("/files/video"))
                {
                    // For video endpoints, this mobile-style User-Agent is added to the request on
                    // top of the client's default one.
                    request.Headers.Add("User-Agent", "Mozilla/5.0 (iPhone; CPU iPhone OS 16_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Mobile/15E148 MicroMessenger/8.0.0");
                    request.Headers.Referrer = new Uri("https://115.com/");
                }

                // Log ALL headers being sent
                LogHelper.LogDebug($"Request headers: {string.Join(", ", request.Headers.Where(h => h.Key != "Cookie").Select(h => $"{h.Key}={string.Join(";", h.Value)}"))}");

                // A 301 or 302 reply comes back here unfollowed, because the handler has
                // auto-redirect turned off. ProcessResponse decides whether to follow it.
                var response = await _httpClient.SendAsync(request);
                LogHelper.LogInfo($"Response status: {(int)response.StatusCode} {response.StatusCode}");
                // The URL-based ProcessResponse is used here, so logout detection on redirects
                // depends on substrings of the request URL, not on an ApiServer.
                return await ProcessResponse<T>(response);
            }
            catch (Exception ex)
            {
                // Any exception raised while building or sending the request is converted into a
                // failed response whose ErrorMessage is the exception's message, so callers check
                // Success instead of catching.
                LogHelper.LogError("Exception in GetAsync: " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        public async Task<ApiResponse<T>> PostAsync<T>(string endpoint, object? body = null)
        {
            try
            {
                var url = endpoint.StartsWith("http://") || endpoint.StartsWith("https://")
                    ? endpoint
                    : DetermineBaseUrl(endpoint) + endpoint;

                LogHelper.LogInfoWithUrl("POST request", url);

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                AddCookieHeader(request);

                // With a null body the request is sent with no content at all, not with an empty
                // JSON object.
                if (body != null)
                {
                    var json = JsonConvert.SerializeObject(body);
                    LogHelper.LogDebug($"Request body: {LogHelper.SanitizeJson(json)}");
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                var response = await _httpClient.SendAsync(request);
                LogHelper.LogInfo($"Response StatusCode: {response.StatusCode}");
                return await ProcessResponse<T>(response);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("PostAsync Exception: " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Sends a raw byte body, choosing the host through DetermineBaseUrl. Its content-type
        /// parsing is the same as in PostBytesAsyncInternal.
        /// </summary>
        public async Task<ApiResponse<T>> PostAsync<T>(string endpoint, byte[] data, string contentType = "application/octet-stream")
        {
            try
            {
                var url = endpoint.StartsWith("http://") || endpoint.StartsWith("https://")
                    ? endpoint
                    : DetermineBaseUrl(endpoint) + endpoint;

                LogHelper.LogInfoWithUrl($"POST request ({data.Length} bytes, content-type: {contentType})", url);

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                AddCookieHeader(request);

                // The content must exist before its Content-Type header can be set. Unless a type
                // is assigned below, ByteArrayContent carries no media type.
                request.Content = new ByteArrayContent(data);

                // 解析contentType，分离media type和parameters
                if (contentType.Contains(";"))
                {
                    // The string is split only at the first ';'. For "text/plain; charset=utf-8",
                    // the media type becomes "text/plain" and the parameter string becomes
                    // "charset=utf-8".
                    var parts = contentType.Split(new[] { ';' }, 2);
                    var mediaType = parts[0].Trim();
                    var parameters = parts[1].Trim();

                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);

                    // 解析charset参数
                    if (parameters.Contains("="))
                    {
                        // The parameter string is split at its first '=', so "charset=utf-8"
                        // becomes the name "charset" and the value "utf-8". A parameter string
                        // with no '=' is dropped, and only the media type is sent.
                        var paramParts = parameters.Split(new[] { '=' }, 2);
                        var paramName = paramParts[0].Trim();
                        var paramValue = paramParts[1].Trim();
                        request.Content.Headers.ContentType.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue(paramName, paramValue));
                    }
                }
                else
                {
                    // With no ';', the whole string is taken as the media type. For example, the
                    // default "application/octet-stream" is used unchanged.
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                }

                // Log ALL headers being sent
                LogHelper.LogDebug("Request headers:");
                foreach (var header in request.Headers.Where(h => h.Key != "Cookie"))
                {
                    LogHelper.LogDebug($"  {header.Key}: {string.Join(", ", header.Value)}");
                }

                var response = await _httpClient.SendAsync(request);
                return await ProcessResponse<T>(response);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("Exception in PostAsync (byte[]): " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Sends a URL-encoded form with one value per key. Endpoint substrings add browser-style
        /// headers, in the same way as the string-based GetAsync.
        /// </summary>
        public async Task<ApiResponse<T>> PostFormAsync<T>(string endpoint, Dictionary<string, string> formData)
        {
            try
            {
                var url = endpoint.StartsWith("http://") || endpoint.StartsWith("https://")
                    ? endpoint
                    : DetermineBaseUrl(endpoint) + endpoint;

                LogHelper.LogInfoWithUrl("POST form request", url);

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                AddCookieHeader(request);

                // 提取相关接口
                if (endpoint.Contains("/push_extract") || endpoint.Contains("/extract_info") || endpoint.Contains("/add_extract_file"))
                {
                    // Referer is added with Headers.Add here instead of through the Referrer
                    // property that GetAsync uses, so each matching block adds its own value.
                    request.Headers.Add("Referer", "https://115.com/");
                    request.Headers.Add("Origin", WebUrl);
                    request.Headers.Add("Accept", "application/json, text/plain, */*");
                    if (!request.Headers.Contains("User-Agent"))
                    {
                        request.Headers.Add("User-Agent", PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version));
                    }
                }

                // 备份相关接口
                if (endpoint.Contains("/backup/"))
                {
                    request.Headers.Add("Referer", "https://115.com/");
                    request.Headers.Add("Origin", WebUrl);
                    request.Headers.Add("Accept", "application/json, text/plain, */*");
                    if (!request.Headers.Contains("User-Agent"))
                    {
                        request.Headers.Add("User-Agent", PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version));
                    }
                }

                // 文件预览接口
                if (endpoint.Contains("/files/preview"))
                {
                    request.Headers.Add("Referer", "https://115.com/");
                    request.Headers.Add("Origin", WebUrl);
                    request.Headers.Add("Accept", "application/json, text/plain, */*");
                    if (!request.Headers.Contains("User-Agent"))
                    {
                        request.Headers.Add("User-Agent", PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version));
                    }
                }

                // 短信验证码和登录接口
                if (endpoint.Contains("/code/sms/mobile") || endpoint.Contains("/app/login"))
                {
                    request.Headers.Add("Referer", "https://115.com/");
                    request.Headers.Add("Origin", WebUrl);
                    request.Headers.Add("Accept", "application/json, text/plain, */*");
                    if (!request.Headers.Contains("User-Agent"))
                    {
                        request.Headers.Add("User-Agent", PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version));
                    }
                }

                // FormUrlEncodedContent sets its own application/x-www-form-urlencoded
                // Content-Type and encodes both the keys and the values.
                request.Content = new FormUrlEncodedContent(formData);

                // Log ALL headers being sent
                LogHelper.LogDebug($"Request headers: {string.Join(", ", request.Headers.Where(h => h.Key != "Cookie").Select(h => $"{h.Key}={string.Join(";", h.Value)}"))}");

                var response = await _httpClient.SendAsync(request);
                LogHelper.LogInfo($"Response status: {(int)response.StatusCode} {response.StatusCode}");
                return await ProcessResponse<T>(response);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("Exception in PostFormAsync: " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        // 针对form-urlencoded请求，支持重复键的场景（如download_ids[]=...）
        public async Task<ApiResponse<T>> PostFormAsync<T>(string endpoint, IEnumerable<KeyValuePair<string, string>> formData)
        {
            try
            {
                var url = endpoint.StartsWith("http://") || endpoint.StartsWith("https://")
                    ? endpoint
                    : DetermineBaseUrl(endpoint) + endpoint;

                LogHelper.LogInfoWithUrl("POST form request (array)", url);

                // Takes key/value pairs instead of a dictionary, so the same key can appear
                // several times. Unlike the dictionary overload, it adds no endpoint-specific
                // headers.
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                AddCookieHeader(request);
                // 保持默认的 Content-Type（application/x-www-form-urlencoded）

                request.Content = new FormUrlEncodedContent(formData);

                // Each pair is sent in the order given. For example, two pairs with the key
                // "download_ids[]" produce two separate fields with that key in the body.
                var response = await _httpClient.SendAsync(request);
                LogHelper.LogInfo($"Response status: {(int)response.StatusCode} {response.StatusCode}");
                return await ProcessResponse<T>(response);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("Exception in PostFormAsync (array): " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Receives a URL that already has its base, adds the query string, and leaves cookies off
        /// for the QRCode server. Every request from this path carries a Referer header.
        /// </summary>
        private async Task<ApiResponse<T>> GetAsyncInternal<T>(string url, Dictionary<string, string>? parameters, ApiServer server)
        {
            try
            {
                // A null or empty dictionary leaves the URL unchanged, with no trailing "?".
                if (parameters != null && parameters.Any())
                {
                    // Only the values are escaped; the keys are inserted as they are. For example,
                    // {"a":"x y"} becomes "?a=x%20y".
                    var queryString = string.Join("&", parameters.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
                    url = url + "?" + queryString;
                }

                LogHelper.LogInfoWithUrl($"GET request [{server}]", url);

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                
                // QRCodeApi不需要cookie，避免触发重定向
                if (server != ApiServer.QRCode)
                {
                    // A QRCode request is sent with no Cookie header at all, so AddCookieHeader's
                    // missing-cookie warning is not logged for it.
                    AddCookieHeader(request);
                }

                // 添加Referer头（某些接口需要）
                request.Headers.Add("Referer", "https://115.com/");

                // Log ALL headers being sent
                LogHelper.LogDebug($"Request headers: {string.Join(", ", request.Headers.Where(h => h.Key != "Cookie").Select(h => $"{h.Key}={string.Join(";", h.Value)}"))}");

                var response = await _httpClient.SendAsync(request);
                LogHelper.LogInfo($"Response status: {(int)response.StatusCode} {response.StatusCode}");
                // Passing the server lets ProcessResponse raise SessionExpired only for the core
                // servers.
                return await ProcessResponse<T>(response, server);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("Exception in GetAsyncInternal: " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Sends a JSON POST to a URL that already has its base. Unlike GetAsyncInternal, it always
        /// attaches the cookie, even for the QRCode server.
        /// </summary>
        private async Task<ApiResponse<T>> PostAsyncInternal<T>(string url, object? body, ApiServer server)
        {
            try
            {
                LogHelper.LogInfoWithUrl($"POST request [{server}]", url);

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                AddCookieHeader(request);

                // With a null body the request is sent with no content, and nothing is logged as
                // the body.
                if (body != null)
                {
                    var json = JsonConvert.SerializeObject(body);
                    LogHelper.LogDebug($"Request body: {LogHelper.SanitizeJson(json)}");
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                var response = await _httpClient.SendAsync(request);
                LogHelper.LogInfo($"Response StatusCode: {response.StatusCode}");
                return await ProcessResponse<T>(response, server);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("PostAsyncInternal Exception: " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Sends a byte body to a URL that already has its base. The Content-Type is built from
        /// contentType by the same first-';' and first-'=' splitting as the string-based byte
        /// overload.
        /// </summary>
        private async Task<ApiResponse<T>> PostBytesAsyncInternal<T>(string url, byte[] data, string contentType, ApiServer server)
        {
            try
            {
                LogHelper.LogInfoWithUrl($"POST request [{server}] ({data.Length} bytes, content-type: {contentType})", url);

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                AddCookieHeader(request);
                
                request.Content = new ByteArrayContent(data);
                
                // 解析contentType，分离media type和parameters
                if (contentType.Contains(";"))
                {
                    // For example, "application/json; charset=utf-8" gives the media type
                    // "application/json" and the parameter charset with the value "utf-8".
                    var parts = contentType.Split(new[] { ';' }, 2);
                    var mediaType = parts[0].Trim();
                    var parameters = parts[1].Trim();
                    
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);
                    
                    // 解析charset参数
                    if (parameters.Contains("="))
                    {
                        var paramParts = parameters.Split(new[] { '=' }, 2);
                        var paramName = paramParts[0].Trim();
                        var paramValue = paramParts[1].Trim();
                        request.Content.Headers.ContentType.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue(paramName, paramValue));
                    }
                }
                else
                {
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                }

                var response = await _httpClient.SendAsync(request);
                return await ProcessResponse<T>(response, server);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("Exception in PostBytesAsyncInternal: " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Sends a URL-encoded form to a URL that already has its base. The cookie, Referer and
        /// Origin are always added, whatever the server.
        /// </summary>
        private async Task<ApiResponse<T>> PostFormAsyncInternal<T>(string url, Dictionary<string, string> formData, ApiServer server)
        {
            try
            {
                LogHelper.LogInfoWithUrl($"POST form request [{server}]", url);

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                AddCookieHeader(request);
                
                // 添加Referer和Origin头
                request.Headers.Add("Referer", "https://115.com/");
                request.Headers.Add("Origin", WebUrl);
                
                // The dictionary gives one field per key, so repeated keys are not possible on
                // this path. The pair-based PostFormAsync overload covers that case.
                request.Content = new FormUrlEncodedContent(formData);

                // Log ALL headers being sent
                LogHelper.LogDebug($"Request headers: {string.Join(", ", request.Headers.Where(h => h.Key != "Cookie").Select(h => $"{h.Key}={string.Join(";", h.Value)}"))}");

                var response = await _httpClient.SendAsync(request);
                LogHelper.LogInfo($"Response status: {(int)response.StatusCode} {response.StatusCode}");
                return await ProcessResponse<T>(response, server);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("Exception in PostFormAsyncInternal: " + ex.Message, ex);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        // ==================== 旧版兼容方法 ====================

        private string BuildUrl(string endpoint, Dictionary<string, string>? parameters)
        {
            var url = endpoint.StartsWith("http://") || endpoint.StartsWith("https://") 
                ? endpoint 
                : DetermineBaseUrl(endpoint) + endpoint;

            // The query string is built the same way as in GetAsyncInternal: keys as they are,
            // values escaped, joined with "&" after a "?".
            if (parameters != null && parameters.Any())
            {
                var queryString = string.Join("&", parameters.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
                url = url + "?" + queryString;
            }

            return url;
        }

        /// <summary>
        /// Picks a host from path substrings. The first matching rule wins, so the order of checks
        /// decides the result when a path matches several rules.
        /// </summary>
        private string DetermineBaseUrl(string endpoint)
        {
            // app 相关端点使用passport API（用户认证、登录、设备认证）
            if (endpoint.Contains("/app/1.0/os_windows/1.0/") || 
                endpoint.Contains("/app/1.0/os_mac/1.0/") || 
                endpoint.Contains("/app/1.0/os_linux/1.0/"))
            {
                // For example, "/app/1.0/os_windows/1.0/login" stops here and goes to the passport
                // host, even though it would also match the later "/app/" and "/os_windows/"
                // rules.
                return PassportUrl;
            }
            // iOS/Android 设备接口使用 proapi（POST access_token 刷新）
            if (endpoint.StartsWith("/ios/") || endpoint.StartsWith("/android/"))
            {
                return ProApiUrl;
            }
            // Web 新版 API (/2.0/...) 使用 proapi（如 access_token）
            if (endpoint.StartsWith("/2.0/"))
            {
                return ProApiUrl;
            }
            else if (endpoint.Contains("/life/"))
            {
                return LifeApiUrl;
            }
            // 显式判断二维码相关的登录鉴权端点（保持在 qrcodeapi）
            else if (endpoint.Contains("/api/1.0/os_windows/") || endpoint.Contains("/api/1.0/os_mac/") || 
                endpoint.Contains("/api/1.0/os_linux/") || endpoint.Contains("/get/"))
            {
                // Any path containing "/get/" lands here before the "/user/" rule is checked, so
                // "/user/get/x" is routed to the QR-code host rather than the passport host.
                return QRCodeApiUrl;
            }
            // 其他 os_* 接口统一使用 proapi
            else if (endpoint.Contains("/os_mac/") || endpoint.Contains("/os_windows/") || endpoint.Contains("/os_linux/"))
            {
                // Reached only by os_* paths that did not match the "/api/1.0/os_*" rule above.
                // For example, "/files/os_mac/list" goes to ProApiUrl.
                return ProApiUrl;
            }
            else if (endpoint.Contains("/app/") || endpoint.Contains("/user/"))
            {
                return PassportUrl;
            }
            else if (endpoint.StartsWith("/web/"))
            {
                return WebUrl; // Web接口
            }
            else if (endpoint.Contains("/storage/"))
            {
                return ProApiUrl; // 刷新上传凭证等storage接口需要proapi域名
            }
            else
            {
                // Paths that match none of the rules use the configured WebApi base URL.
                return BaseUrl;
            }
        }

        /// <summary>
        /// Every request except QR-code status polling goes through here, so the value currently
        /// stored in _cookie is what each request carries.
        /// </summary>
        private void AddCookieHeader(HttpRequestMessage request)
        {
            // An empty or null cookie string adds no header, and the request is still sent without
            // one.
            if (!string.IsNullOrEmpty(_cookie))
            {
                request.Headers.Add("Cookie", _cookie);
                LogHelper.LogDebug($"Cookie added: {LogHelper.SanitizeCookie(_cookie)}");
            }
            else
            {
                LogHelper.LogInfo("⚠️ WARNING - No cookie available! Request may fail authentication.");
            }
        }

        /// <summary>
        /// Decides whether the cookie may go along with a followed redirect. It returns true when
        /// the target host equals the original host, or when the target host is, or ends with a dot
        /// plus, the original host's last two labels.
        /// </summary>
        private static bool IsSameSite(Uri target, Uri? origin)
        {
            // A request with no known original URI never counts as same-site, so its redirect is
            // sent without the cookie.
            if (origin == null) return false;
            if (string.Equals(target.Host, origin.Host, StringComparison.OrdinalIgnoreCase)) return true;
            // For example, the original host "p.q.r" gives "q.r". Then "q.r" and "s.q.r" match,
            // but "xq.r" does not, because a dot is required before "q.r".
            var labels = origin.Host.Split('.');
            // A single-label host such as "localhost" has no two-label site to compare, so only an
            // exact host match counts.
            if (labels.Length < 2) return false;
            var site = labels[labels.Length - 2] + "." + labels[labels.Length - 1];
            return string.Equals(target.Host, site, StringComparison.OrdinalIgnoreCase)
                || target.Host.EndsWith("." + site, StringComparison.OrdinalIgnoreCase);
        }

        // 旧版ProcessResponse（根据URL判断是否触发登出）
        private async Task<ApiResponse<T>> ProcessResponse<T>(HttpResponseMessage response)
        {
            // Used by the string-based sends. Whether a home-page redirect raises SessionExpired
            // depends on substrings of the original request URL.
            var statusCode = (int)response.StatusCode;

            // 提取并更新Set-Cookie
            if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
            {
                // The cookie is merged before anything else, so values set by a redirect or error
                // reply are still kept for the next request.
                UpdateCookie(setCookies);
            }

            // 处理重定向 - 禁用自动重定向
            if (statusCode == 302 || statusCode == 301)
            {
                // A 301 or 302 without a Location header falls through to the status check below
                // and comes back as an HTTP error.
                if (response.Headers.Location != null)
                {
                    var location = response.Headers.Location.IsAbsoluteUri 
                        ? response.Headers.Location.ToString() 
                        : new Uri(response.RequestMessage!.RequestUri!, response.Headers.Location).ToString();
                    
                    // 当 API 被重定向到主页时，说明未登录，触发登出事件
                    if (location.Contains("www.115.com") && !location.Contains("/api/"))
                    {
                        // The original URL is what decides logout here, because this overload has
                        // no ApiServer to check.
                        var originalUrl = response.RequestMessage?.RequestUri?.ToString() ?? "";
                        LogHelper.LogInfo($"Redirect to homepage detected (not logged in), original URL: {originalUrl}");
                        
                        // 只有核心API（文件操作、PassportApi、ProApi）重定向时才触发登出
                        if (originalUrl.Contains("webapi.115.com") || 
                            originalUrl.Contains("passportapi.115.com") || 
                            originalUrl.Contains("proapi.115.com") ||
                            originalUrl.Contains("/files") ||
                            originalUrl.Contains("/user/"))
                        {
                            LogHelper.LogInfo("Triggering SessionExpired event due to 302 redirect on core API");
                            SessionExpired?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            LogHelper.LogInfo("302 redirect on non-core API, not triggering session expiry");
                        }
                        
                        // StatusCode is reported as 302 even when the reply was a 301.
                        return new ApiResponse<T>
                        {
                            Success = false,
                            ErrorMessage = "未登录或登录已过期",
                            StatusCode = 302
                        };
                    }

                    // 跟随重定向
                    LogHelper.LogDebug($"Following redirect");
                    // The redirect is always re-sent as GET with no body, and the current cookie
                    // is attached again by hand when the target is on the same site, because the
                    // handler neither follows redirects nor keeps cookies.
                    var redirectRequest = new HttpRequestMessage(HttpMethod.Get, location);
                    if (IsSameSite(redirectRequest.RequestUri!, response.RequestMessage?.RequestUri))
                    {
                        AddCookieHeader(redirectRequest);
                    }
                    // The recursion keeps following as long as the replies are 301 or 302
                    // redirects that do not point to the home page.
                    var redirectResponse = await _httpClient.SendAsync(redirectRequest);
                    return await ProcessResponse<T>(redirectResponse);
                }
            }

            // 读取响应内容
            var content = await response.Content.ReadAsStringAsync();
            // Only the first 500 characters are logged. The full content is still used for the
            // error message and for parsing.
            var contentPreview = content!.Length > 500 ? content.Substring(0, 500) + "..." : content;
            LogHelper.LogDebug($"Response content: {LogHelper.SanitizeJson(contentPreview)}");

            // Any status outside 200–299 becomes a failure that carries the raw body. This
            // includes 3xx codes other than 301 and 302, such as 303 or 307, which are never
            // followed.
            if (!response.IsSuccessStatusCode)
            {
                LogHelper.LogError($"HTTP Error {statusCode}: {content}", null);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = $"HTTP {statusCode}: {content}",
                    StatusCode = statusCode
                };
            }

            try
            {
                // Deserialization happens inside the try, so malformed JSON or a shape that does
                // not fit T becomes the JSON failure result below instead of an exception.
                var data = JsonConvert.DeserializeObject<T>(content);
                
                // 检查登录超时错误码 (errno: 990001)
                if (typeof(T) == typeof(Newtonsoft.Json.Linq.JObject))
                {
                    var jObject = data as Newtonsoft.Json.Linq.JObject;
                    if (jObject != null)
                    {
                        int? errNo = null;
                        // "errno" is checked first; "errNo" is read only when "errno" is absent.
                        var codeToken = jObject["errno"] ?? jObject["errNo"];
                        if (codeToken != null)
                        {
                            // The code may arrive as a JSON number or as a numeric string. For
                            // example, both 990001 and "990001" give errNo = 990001, while any
                            // other token type leaves it null.
                            if (codeToken.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                errNo = codeToken.Value<int?>();
                            else if (codeToken.Type == Newtonsoft.Json.Linq.JTokenType.String)
                            {
                                var str = codeToken.Value<string>();
                                if (!string.IsNullOrEmpty(str) && int.TryParse(str, out var parsed)) errNo = parsed;
                            }
                        }
                        
                        // In this overload, errno 990001 always raises SessionExpired, whichever
                        // URL was called.
                        if (errNo == 990001)
                        {
                            LogHelper.LogInfo("Session expired detected (errno: 990001), triggering SessionExpired event");
                            SessionExpired?.Invoke(this, EventArgs.Empty);
                            
                            return new ApiResponse<T>
                            {
                                Success = false,
                                ErrorMessage = "登录超时，请重新登录",
                                Data = data,
                                StatusCode = statusCode
                            };
                        }
                    }
                }
                
                // Success here only means the HTTP status and the JSON parse succeeded. Errors
                // reported in the JSON body other than 990001 are left for callers to inspect in
                // Data.
                return new ApiResponse<T>
                {
                    Success = true,
                    Data = data,
                    StatusCode = statusCode
                };
            }
            catch (Exception jsonEx)
            {
                // The failure message carries at most the first 200 characters of the body,
                // followed by "..." when the body was cut.
                var contentPreview200 = content.Length > 200 ? content.Substring(0, 200) + "..." : content;
                LogHelper.LogError($"JSON parsing failed. Content preview: {LogHelper.SanitizeJson(contentPreview200)}", jsonEx);
                
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = $"JSON解析失败: {jsonEx.Message}\n返回内容: {contentPreview200}",
                    StatusCode = statusCode
                };
            }
        }

        // 新版ProcessResponse（带Server参数，只有核心API才触发登出）
        private async Task<ApiResponse<T>> ProcessResponse<T>(HttpResponseMessage response, ApiServer server)
        {
            // Used by the server-aware sends. The ApiServer, not the URL, decides whether a lost
            // login raises SessionExpired.
            var statusCode = (int)response.StatusCode;

            // 提取并更新Set-Cookie
            if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
            {
                UpdateCookie(setCookies);
            }

            // 处理重定向 - 禁用自动重定向
            if (statusCode == 302 || statusCode == 301)
            {
                // As in the other overload, a redirect without a Location header ends up as an
                // HTTP error below.
                if (response.Headers.Location != null)
                {
                    var location = response.Headers.Location.IsAbsoluteUri 
                        ? response.Headers.Location.ToString() 
                        : new Uri(response.RequestMessage!.RequestUri!, response.Headers.Location).ToString();
                    
                    // 当 API 被重定向到主页时，说明未登录
                    if (location.Contains("www.115.com") && !location.Contains("/api/"))
                    {
                        // Only WebApi, Passport and ProApi raise SessionExpired on a home-page
                        // redirect. The other servers just get the failed result back.
                        LogHelper.LogInfo($"Redirect to homepage detected [{server}], URL: {response.RequestMessage?.RequestUri}");
                        
                        // 只有核心API（WebApi、PassportApi、ProApi）重定向时才触发登出
                        // QRCode、Life、Web 等接口的重定向不应该触发登出
                        if (server == ApiServer.WebApi || server == ApiServer.Passport || server == ApiServer.ProApi)
                        {
                            LogHelper.LogInfo($"Triggering SessionExpired event (core API: {server})");
                            SessionExpired?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            LogHelper.LogInfo($"302 redirect on non-core API [{server}], not triggering session expiry");
                        }
                        
                        // StatusCode is 302 for both 301 and 302 redirects, so callers can test a
                        // single value.
                        return new ApiResponse<T>
                        {
                            Success = false,
                            ErrorMessage = "未登录或登录已过期",
                            StatusCode = 302
                        };
                    }

                    // 跟随重定向
                    LogHelper.LogDebug($"Following redirect to: {location}");
                    // The redirect is re-sent as a GET with no body, even when the original
                    // request was a POST. The cookie is re-attached only when IsSameSite allows
                    // it.
                    var redirectRequest = new HttpRequestMessage(HttpMethod.Get, location);
                    if (IsSameSite(redirectRequest.RequestUri!, response.RequestMessage?.RequestUri))
                    {
                        AddCookieHeader(redirectRequest);
                    }
                    var redirectResponse = await _httpClient.SendAsync(redirectRequest);
                    // The same server is passed on, so a redirect chain keeps the original
                    // server's logout rule.
                    return await ProcessResponse<T>(redirectResponse, server);
                }
            }

            // 读取响应内容
            var content = await response.Content.ReadAsStringAsync();
            var contentPreview = content!.Length > 500 ? content.Substring(0, 500) + "..." : content;
            LogHelper.LogDebug($"Response content: {LogHelper.SanitizeJson(contentPreview)}");

            if (!response.IsSuccessStatusCode)
            {
                LogHelper.LogError($"HTTP Error {statusCode}: {content}", null);
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = $"HTTP {statusCode}: {content}",
                    StatusCode = statusCode
                };
            }

            try
            {
                // The parsing and errno extraction match the URL-based overload. Only what happens
                // on 990001 differs.
                var data = JsonConvert.DeserializeObject<T>(content);
                
                // 检查登录超时错误码 (errno: 990001)
                if (typeof(T) == typeof(Newtonsoft.Json.Linq.JObject))
                {
                    var jObject = data as Newtonsoft.Json.Linq.JObject;
                    if (jObject != null)
                    {
                        int? errNo = null;
                        // When both keys are present, "errno" wins over "errNo".
                        var codeToken = jObject["errno"] ?? jObject["errNo"];
                        if (codeToken != null)
                        {
                            if (codeToken.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                errNo = codeToken.Value<int?>();
                            else if (codeToken.Type == Newtonsoft.Json.Linq.JTokenType.String)
                            {
                                var str = codeToken.Value<string>();
                                if (!string.IsNullOrEmpty(str) && int.TryParse(str, out var parsed)) errNo = parsed;
                            }
                        }
                        
                        // Here 990001 still returns a failure for every server, but SessionExpired
                        // is raised only for the three core servers.
                        if (errNo == 990001)
                        {
                            // 只有核心API（WebApi、PassportApi、ProApi）检测到990001时才触发登出
                            if (server == ApiServer.WebApi || server == ApiServer.Passport || server == ApiServer.ProApi)
                            {
                                LogHelper.LogInfo($"Session expired detected (errno: 990001, core API: {server})");
                                SessionExpired?.Invoke(this, EventArgs.Empty);
                            }
                            else
                            {
                                LogHelper.LogInfo($"Session expired detected (errno: 990001, non-core API: {server}), not triggering logout");
                            }
                            
                            // Data is kept in the failure result, so callers can still read the
                            // parsed body of a timed-out request.
                            return new ApiResponse<T>
                            {
                                Success = false,
                                ErrorMessage = "登录超时，请重新登录",
                                Data = data,
                                StatusCode = statusCode
                            };
                        }
                    }
                }
                
                return new ApiResponse<T>
                {
                    Success = true,
                    Data = data,
                    StatusCode = statusCode
                };
            }
            catch (Exception jsonEx)
            {
                // A body of 200 characters or fewer is quoted in full, with no trailing "...".
                var contentPreview200 = content.Length > 200 ? content.Substring(0, 200) + "..." : content;
                LogHelper.LogError($"JSON parsing failed. Content preview: {LogHelper.SanitizeJson(contentPreview200)}", jsonEx);
                
                return new ApiResponse<T>
                {
                    Success = false,
                    ErrorMessage = $"JSON解析失败: {jsonEx.Message}\n返回内容: {contentPreview200}",
                    StatusCode = statusCode
                };
            }
        }

        /// <summary>
        /// Merges Set-Cookie headers into _cookie. Each header contributes only its first
        /// name=value pair, and attributes such as Path or HttpOnly are dropped.
        /// </summary>
        private void UpdateCookie(IEnumerable<string> cookies)
        {
            // Starting from the existing cookie means a reply can add or change values without
            // wiping out the others. For example, "a=1; b=2" plus "b=3; Path=/" gives a=1 and b=3.
            var existingCookies = ParseCookie(_cookie);

            foreach (var cookieStr in cookies)
            {
                // The split stops at the first '=', so a value that itself contains '=' is kept
                // whole. A header with no '=' before its first ';' is skipped.
                var parts = cookieStr.Split(';')[0].Split('=', 2);
                if (parts.Length == 2)
                {
                    // A name that already exists takes the new value; a new name is added. Names
                    // are compared case-sensitively.
                    existingCookies[parts[0].Trim()] = parts[1].Trim();
                }
            }

            // The result is rebuilt in the same "name=value; name=value" form that AddCookieHeader
            // sends and ParseCookie reads.
            _cookie = string.Join("; ", existingCookies.Select(kvp => $"{kvp.Key}={kvp.Value}"));
        }

        /// <summary>
        /// Turns a Cookie header string into a name-to-value map. UpdateCookie uses it as the base
        /// that Set-Cookie values are merged into.
        /// </summary>
        private Dictionary<string, string> ParseCookie(string cookie)
        {
            var result = new Dictionary<string, string>();
            // A null or empty cookie gives an empty map, so the first Set-Cookie reply builds the
            // cookie from scratch.
            if (string.IsNullOrEmpty(cookie)) return result;

            var parts = cookie.Split(';');
            foreach (var part in parts)
            {
                // Splitting at the first '=' keeps '=' characters inside the value. For example,
                // "t=ab==" gives the name "t" and the value "ab==".
                var kv = part.Split('=', 2);
                if (kv.Length == 2)
                {
                    // Segments without '=' are dropped. When a name appears twice, the later value
                    // wins, because the indexer overwrites it.
                    result[kv[0].Trim()] = kv[1].Trim();
                }
            }

            return result;
        }
    }
}
