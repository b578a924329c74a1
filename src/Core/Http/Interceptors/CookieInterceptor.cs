/*
 * Adds a Cookie header to each outgoing request, using a value fetched from a caller-supplied
 * function at request time, so a cookie that changes takes effect on the next request. Responses
 * and errors pass through unchanged.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Talrovik.Core.Http.Interceptors
{
    /// <summary>
    /// Cookie 添加拦截器（优先级 10）
    /// 确保所有请求都带有 Cookie
    /// </summary>
    public class CookieInterceptor : IHttpInterceptor
    {
        private readonly Func<string> _cookieProvider;

        public int Priority => 10;  // 优先级 10

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="cookieProvider">Cookie 提供函数</param>
        public CookieInterceptor(Func<string> cookieProvider)
        {
            _cookieProvider = cookieProvider;
        }

        public Task<HttpRequest> BeforeRequestAsync(HttpRequest request)
        {
            var cookie = _cookieProvider();
            // A null or empty cookie leaves the headers alone and keeps any Cookie already set,
            // while a non-empty one overwrites it.
            if (!string.IsNullOrEmpty(cookie))
            {
                request.Headers["Cookie"] = cookie;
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
