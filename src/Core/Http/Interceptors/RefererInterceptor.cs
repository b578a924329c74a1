using System;
using System.Threading.Tasks;

namespace Talrovik.Core.Http.Interceptors
{
    /// <summary>
    /// Referer 拦截器
    /// 为尚未设置 Referer 的请求添加 Referer 头（默认 https://115.com/）
    /// 优先级: 45
    /// </summary>
    public class RefererInterceptor : IHttpInterceptor
    {
        /// <summary>The Referer given to requests without one unless the constructor names another.</summary>
        public const string DefaultReferer = "https://115.com/";

        private readonly string _referer;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="referer">Referer值（默认为 https://115.com/）</param>
        public RefererInterceptor(string referer = DefaultReferer)
        {
            _referer = referer;
        }

        /// <summary>
        /// Runs after the cookie (10) and EC115 (20) interceptors and before User-Agent (50).
        /// </summary>
        public int Priority => 45;

        public Task<HttpRequest> BeforeRequestAsync(HttpRequest request)
        {
            // The key match is case-sensitive, so a caller header named "referer" would not stop a
            // second Referer entry being added.
            if (!request.Headers.ContainsKey("Referer"))
            {
                request.Headers["Referer"] = _referer;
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
