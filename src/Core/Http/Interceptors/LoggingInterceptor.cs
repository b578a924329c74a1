/*
 * Writes request headers, the response status and headers and, if enabled, the start of the
 * response body to the debug output, and logs error messages. It never changes the request or the
 * response. Cookie and Authorization request headers are left out of the printout.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace Talrovik.Core.Http.Interceptors
{
    /// <summary>
    /// HTTP 请求/响应日志拦截器（优先级 100）
    /// 用于调试和监控
    /// </summary>
    public class LoggingInterceptor : IHttpInterceptor
    {
        /// <summary>
        /// Set once by the constructor, which defaults to logging headers but not bodies.
        /// </summary>
        private readonly bool _logHeaders;
        private readonly bool _logBody;

        public int Priority => 100;  // 优先级 100：最后执行，最后打印

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logHeaders">是否记录请求头</param>
        /// <param name="logBody">是否记录请求体和响应体</param>
        public LoggingInterceptor(bool logHeaders = true, bool logBody = false)
        {
            _logHeaders = logHeaders;
            _logBody = logBody;
        }

        public Task<HttpRequest> BeforeRequestAsync(HttpRequest request)
        {
            if (_logHeaders && request.Headers.Count > 0)
            {
                Debug.WriteLine("[LOG] Request Headers:");
                foreach (var header in request.Headers)
                {
                    // 过滤敏感信息
                    if (header.Key.ToLower() != "cookie" && header.Key.ToLower() != "authorization")
                    {
                        // Names are compared after lower-casing, so Cookie and Authorization are
                        // hidden whatever their casing.
                        Debug.WriteLine($"  {header.Key}: {header.Value}");
                    }
                }
            }

            return Task.FromResult(request);
        }

        public Task<HttpResponse> AfterResponseAsync(HttpRequest request, HttpResponse response)
        {
            // The label follows IsSuccess, not the numeric status code.
            var statusText = response.IsSuccess ? "[OK]" : "[FAIL]";
            Debug.WriteLine($"[LOG] {statusText} Response Status: {response.StatusCode}");

            if (_logHeaders && response.Headers.Count > 0)
            {
                Debug.WriteLine("[LOG] Response Headers:");
                foreach (var header in response.Headers)
                {
                    Debug.WriteLine($"  {header.Key}: {header.Value}");
                }
            }

            // Only buffered bodies are printed, and a body held only in ContentStream is never
            // read here, so logging does not consume the stream.
            if (_logBody && response.ContentBytes != null)
            {
                var bodyText = response.GetContentAsString();
                // Example: a 1200-character body prints its first 500 characters followed by
                // "...".
                if (bodyText.Length > 500)
                {
                    bodyText = bodyText.Substring(0, 500) + "...";
                }
                Debug.WriteLine($"[LOG] Response Body (first 500 chars):");
                Debug.WriteLine(bodyText);
            }

            return Task.FromResult(response);
        }

        public Task<HttpResponse?> OnErrorAsync(HttpRequest request, Exception exception)
        {
            // Only the exception message is written, without its stack trace.
            Debug.WriteLine($"[ERROR] Request Error: {exception.Message}");
            return Task.FromResult<HttpResponse?>(null);
        }
    }
}
