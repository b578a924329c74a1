using System;
using System.Threading.Tasks;

namespace Talrovik.Core.Http
{
    /// <summary>
    /// HTTP 拦截器 - 用于在请求发送前后执行自定义逻辑
    /// </summary>
    public interface IHttpInterceptor
    {
        /// <summary>
        /// 优先级
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// 请求前拦截
        /// </summary>
        /// <param name="request">原始请求</param>
        /// <returns>返回修改后的请求 (可为同一个对象)</returns>
        Task<HttpRequest> BeforeRequestAsync(HttpRequest request);

        /// <summary>
        /// 响应后拦截
        /// </summary>
        /// <param name="request">原始请求</param>
        /// <param name="response">原始响应</param>
        /// <returns>返回修改后的响应 (可为同一个对象)</returns>
        Task<HttpResponse> AfterResponseAsync(HttpRequest request, HttpResponse response);

        /// <summary>
        /// 请求发生异常时的回调
        /// </summary>
        /// <param name="request">原始请求</param>
        /// <param name="exception">异常信息</param>
        Task<HttpResponse?> OnErrorAsync(HttpRequest request, Exception exception);
    }
}
