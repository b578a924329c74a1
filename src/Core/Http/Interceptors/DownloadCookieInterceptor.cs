/*
 * Behaves like the general cookie interceptor: the supplied function is called on every request,
 * and a non-empty result overwrites the Cookie header. Responses pass through unchanged.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Talrovik.Core.Http.Interceptors
{
    /// <summary>
    /// 下载专用 Cookie 拦截器
    /// 每次请求都动态获取最新 Cookie
    /// </summary>
    public class DownloadCookieInterceptor : IHttpInterceptor
    {
        /// <summary>
        /// Called once per request; its result is never stored.
        /// </summary>
        private readonly Func<string> _getCookie;

        public int Priority => 10;

        public DownloadCookieInterceptor(Func<string> getCookie)
        {
            _getCookie = getCookie;
        }

        public Task<HttpRequest> BeforeRequestAsync(HttpRequest request)
        {
            var cookie = _getCookie();
            // A null or empty result leaves any existing Cookie header in place.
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
