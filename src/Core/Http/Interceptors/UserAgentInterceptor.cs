/*
 * Adds a fixed User-Agent header, built once in the constructor from version, platform and client
 * name, to requests that do not already carry one. Responses and errors pass through unchanged.
 */
using System;
using System.Threading.Tasks;

namespace Talrovik.Core.Http.Interceptors
{
    /// <summary>
    /// User-Agent 拦截器
    /// 自动为所有请求添加客户端标识的 User-Agent 头
    /// </summary>
    public class UserAgentInterceptor : IHttpInterceptor
    {
        private readonly string _userAgent;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="appVersion">应用版本号（默认为 36.0.0）</param>
        /// <param name="platform">平台标识</param>
        /// <param name="clientName">应用名称</param>
        public UserAgentInterceptor(
            string appVersion = "36.0.0",
            string platform = "Mac OS X/10.15",
            string clientName = "115Life")
        {
            // Example: version "1.2", platform "P" and name "C" give "Mozilla/5.0; P; C/1.2".
            _userAgent = $"Mozilla/5.0; {platform}; {clientName}/{appVersion}";
        }

        public int Priority => 50;

        public Task<HttpRequest> BeforeRequestAsync(HttpRequest request)
        {
            // 如果请求头中还没有 User-Agent，则添加
            if (!request.Headers.ContainsKey("User-Agent"))
            {
                // A User-Agent entry set by the caller is kept, and the lookup compares keys with
                // the dictionary's default case-sensitive comparer.
                request.Headers["User-Agent"] = _userAgent;
            }

            return Task.FromResult(request);
        }

        public Task<HttpResponse> AfterResponseAsync(HttpRequest request, HttpResponse response)
        {
            return Task.FromResult(response);
        }

        public Task<HttpResponse?> OnErrorAsync(HttpRequest request, Exception exception)
        {
            return Task.FromResult<HttpResponse?>(null);
        }
    }
}
