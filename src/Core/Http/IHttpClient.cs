using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Core.Http
{
    /// <summary>
    /// HTTP 请求客户端接口
    /// </summary>
    public interface IHttpClient : IDisposable
    {
        /// <summary>
        /// 发送 GET 请求
        /// </summary>
        /// <param name="url">请求 URL</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task<HttpResponse> GetAsync(string url, CancellationToken cancellationToken = default);

        /// <summary>
        /// 发送 POST 请求
        /// </summary>
        /// <param name="url">请求 URL</param>
        /// <param name="content">请求内容</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task<HttpResponse> PostAsync(
            string url,
            HttpContent content,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 发送 PUT 请求
        /// </summary>
        Task<HttpResponse> PutAsync(
            string url,
            HttpContent content,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 发送自定义请求
        /// </summary>
        Task<HttpResponse> SendAsync(
            HttpRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 下载文件（支持断点续传）
        /// </summary>
        /// <param name="url">下载 URL</param>
        /// <param name="rangeStart">起始位置</param>
        /// <param name="rangeEnd">结束位置</param>
        /// <param name="progress">进度回调</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task<HttpResponse> DownloadAsync(
            string url,
            long? rangeStart = null,
            long? rangeEnd = null,
            IProgress<long>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 上传文件
        /// </summary>
        Task<HttpResponse> UploadAsync(
            string url,
            Stream content,
            string contentType = "application/octet-stream",
            IProgress<long>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 添加拦截器
        /// </summary>
        void AddInterceptor(IHttpInterceptor interceptor);

        /// <summary>
        /// 移除拦截器
        /// </summary>
        void RemoveInterceptor(IHttpInterceptor interceptor);
    }
}
