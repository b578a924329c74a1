using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Core.Http
{
    /// <summary>
    /// 默认 HTTP 客户端：基于 HttpClient，每个请求前后按优先级（从小到大）执行拦截器
    /// </summary>
    public class DefaultHttpClient : IHttpClient
    {
        /// <summary>
        /// 未指定 HttpRequest.Timeout 时使用的超时（与 HttpClient 默认值相同）
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

        private readonly HttpClient _httpClient;
        private readonly List<IHttpInterceptor> _interceptors = new List<IHttpInterceptor>();
        private readonly object _interceptorLock = new object();

        public DefaultHttpClient()
        {
            // Cookies come only from the interceptors' Cookie header, so the handler keeps no
            // cookie container of its own. Timeouts are applied per request instead of on the
            // client.
            var handler = new SocketsHttpHandler
            {
                UseCookies = false,
                AllowAutoRedirect = true
            };
            _httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public Task<HttpResponse> GetAsync(string url, CancellationToken cancellationToken = default)
        {
            return SendAsync(new HttpRequest { Url = url, Method = HttpMethod.Get }, cancellationToken);
        }

        public Task<HttpResponse> PostAsync(
            string url,
            HttpContent content,
            CancellationToken cancellationToken = default)
        {
            return SendAsync(new HttpRequest { Url = url, Method = HttpMethod.Post, Content = content }, cancellationToken);
        }

        public Task<HttpResponse> PutAsync(
            string url,
            HttpContent content,
            CancellationToken cancellationToken = default)
        {
            return SendAsync(new HttpRequest { Url = url, Method = HttpMethod.Put, Content = content }, cancellationToken);
        }

        /// <summary>
        /// 发送请求，响应体读入 ContentBytes
        /// </summary>
        public Task<HttpResponse> SendAsync(
            HttpRequest request,
            CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(request, streamBody: false, progress: null, cancellationToken);
        }

        /// <summary>
        /// 下载：成功时响应体以 ContentStream 返回（读取时通过 progress 报告累计字节数），
        /// 失败时响应体读入 ContentBytes
        /// </summary>
        public Task<HttpResponse> DownloadAsync(
            string url,
            long? rangeStart = null,
            long? rangeEnd = null,
            IProgress<long>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var request = new HttpRequest { Url = url, Method = HttpMethod.Get };
            if (rangeStart != null || rangeEnd != null)
            {
                request.Headers["Range"] = $"bytes={rangeStart ?? 0}-{rangeEnd?.ToString() ?? string.Empty}";
            }
            return ExecuteAsync(request, streamBody: true, progress, cancellationToken);
        }

        /// <summary>
        /// 以 PUT 上传流内容，progress 报告已发送的累计字节数
        /// </summary>
        public Task<HttpResponse> UploadAsync(
            string url,
            Stream content,
            string contentType = "application/octet-stream",
            IProgress<long>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var body = new StreamContent(progress != null ? new ProgressStream(content, progress, leaveOpen: true) : content);
            body.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            if (content.CanSeek)
            {
                body.Headers.ContentLength = content.Length - content.Position;
            }

            // The body is sent before any response header arrives, so the default timeout would
            // cut off large uploads; only the caller's token stops it.
            var request = new HttpRequest
            {
                Url = url,
                Method = HttpMethod.Put,
                Content = body,
                Timeout = Timeout.InfiniteTimeSpan
            };
            return ExecuteAsync(request, streamBody: false, progress: null, cancellationToken);
        }

        public void AddInterceptor(IHttpInterceptor interceptor)
        {
            lock (_interceptorLock)
            {
                _interceptors.Add(interceptor);
            }
        }

        public void RemoveInterceptor(IHttpInterceptor interceptor)
        {
            lock (_interceptorLock)
            {
                _interceptors.Remove(interceptor);
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        /// <summary>
        /// 拦截器链 + 实际发送。调用方取消时抛出 OperationCanceledException；
        /// 超时和网络异常先交给 OnErrorAsync，无拦截器给出替代响应时返回 IsSuccess = false 的响应
        /// </summary>
        private async Task<HttpResponse> ExecuteAsync(
            HttpRequest request,
            bool streamBody,
            IProgress<long>? progress,
            CancellationToken cancellationToken)
        {
            // A snapshot keeps the order stable even if interceptors are added while a request
            // runs. OrderBy is stable, so equal priorities keep their insertion order.
            List<IHttpInterceptor> interceptors;
            lock (_interceptorLock)
            {
                interceptors = _interceptors.OrderBy(i => i.Priority).ToList();
            }

            foreach (var interceptor in interceptors)
            {
                request = await interceptor.BeforeRequestAsync(request);
            }

            var timeout = request.Timeout ?? DefaultTimeout;
            HttpResponse response;
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                if (timeout != Timeout.InfiniteTimeSpan)
                {
                    timeoutCts.CancelAfter(timeout);
                }

                try
                {
                    response = await SendCoreAsync(request, streamBody, progress, timeoutCts.Token);
                }
                catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException($"Request timed out after {timeout.TotalSeconds:F0}s: {request.Url}", ex);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                foreach (var interceptor in interceptors)
                {
                    var replacement = await interceptor.OnErrorAsync(request, ex);
                    if (replacement != null)
                    {
                        return replacement;
                    }
                }

                return new HttpResponse
                {
                    IsSuccess = false,
                    StatusCode = 0,
                    ErrorMessage = ex.Message
                };
            }

            foreach (var interceptor in interceptors)
            {
                response = await interceptor.AfterResponseAsync(request, response);
            }

            return response;
        }

        private async Task<HttpResponse> SendCoreAsync(
            HttpRequest request,
            bool streamBody,
            IProgress<long>? progress,
            CancellationToken cancellationToken)
        {
            // The message is not disposed here, because that would also dispose request.Content,
            // which belongs to the caller.
            var message = new HttpRequestMessage(request.Method, request.Url);
            message.Content = request.Content;
            foreach (var header in request.Headers)
            {
                // Content headers (Content-Type etc.) are not allowed on the request itself.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.Remove(header.Key);
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            var completion = streamBody ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead;
            var responseMessage = await _httpClient.SendAsync(message, completion, cancellationToken);

            var response = new HttpResponse
            {
                IsSuccess = responseMessage.IsSuccessStatusCode,
                StatusCode = (int)responseMessage.StatusCode,
                ReasonPhrase = responseMessage.ReasonPhrase,
                Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };
            if (!response.IsSuccess)
            {
                response.ErrorMessage = $"HTTP {response.StatusCode} {responseMessage.ReasonPhrase}";
            }
            foreach (var header in responseMessage.Headers.Concat(responseMessage.Content.Headers))
            {
                response.Headers[header.Key] = string.Join(", ", header.Value);
            }

            // A failed download is read into bytes and the connection released at once, since
            // callers do not dispose failed responses.
            if (streamBody && response.IsSuccess)
            {
                var stream = await responseMessage.Content.ReadAsStreamAsync(cancellationToken);
                response.ContentStream = progress != null ? new ProgressStream(stream, progress, leaveOpen: false) : stream;
            }
            else
            {
                using (responseMessage)
                {
                    response.ContentBytes = await responseMessage.Content.ReadAsByteArrayAsync(cancellationToken);
                }
            }

            return response;
        }

        /// <summary>
        /// 读取时报告累计字节数的只读流包装
        /// </summary>
        private sealed class ProgressStream : Stream
        {
            private readonly Stream _inner;
            private readonly IProgress<long> _progress;
            private readonly bool _leaveOpen;
            private long _total;

            public ProgressStream(Stream inner, IProgress<long> progress, bool leaveOpen)
            {
                _inner = inner;
                _progress = progress;
                _leaveOpen = leaveOpen;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => _inner.Length;

            public override long Position
            {
                get => _inner.Position;
                set => throw new NotSupportedException();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return Report(_inner.Read(buffer, offset, count));
            }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                return Report(await _inner.ReadAsync(buffer, cancellationToken));
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
            }

            private int Report(int read)
            {
                if (read > 0)
                {
                    _total += read;
                    _progress.Report(_total);
                }
                return read;
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing && !_leaveOpen)
                {
                    _inner.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
