using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Talrovik.Core.Media.Video;
using Talrovik.Helpers;

namespace Talrovik.Services
{
    /// <summary>
    /// 视频本地代理服务
    /// 在 127.0.0.1 上监听（随机端口），带上登录 Cookie、User-Agent 和 Referer 请求云端地址；
    /// M3U8 播放列表中的地址改写为代理地址，TS 分片经 SegmentCache 缓存，其它内容（含 Range 请求）直接转发。
    /// 只代理通过 GetProxyUrl 交给播放器的地址及其播放列表中出现的地址，其它地址一律拒绝，避免 Cookie 外泄。
    /// </summary>
    public class VideoProxyService : IVideoProxyService
    {
        // HTTP 拦截器默认给请求带上的 Referer
        private const string Referer = Core.Http.Interceptors.RefererInterceptor.DefaultReferer;
        private const long MaxCachedSegmentSize = 32 * 1024 * 1024;
        private static readonly Regex UriAttribute = new("URI=\"([^\"]+)\"", RegexOptions.Compiled);
        private static readonly Regex AudioTrackParameter = new(@"&audio_track=\d+", RegexOptions.Compiled);

        private readonly IApiService _apiService;
        private readonly IAppConfigService _configService;
        private readonly HttpClient _httpClient;
        private readonly SegmentCache _segmentCache = new(20);
        private readonly ConcurrentDictionary<string, byte> _allowedUrls = new();
        private readonly SemaphoreSlim _startLock = new(1, 1);
        private WebApplication? _app;
        private string _baseUrl = string.Empty;
        private volatile int _audioTrack = -1;
        private bool _disposed;

        public VideoProxyService(IApiService apiService, IAppConfigService configService)
        {
            _apiService = apiService;
            _configService = configService;
            _httpClient = new HttpClient(new SocketsHttpHandler
            {
                UseCookies = false,
                AllowAutoRedirect = true,
                ConnectTimeout = TimeSpan.FromSeconds(15)
            })
            {
                // 视频流可能持续很久，由播放器断开连接来结束请求
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        public bool IsRunning => _app != null;

        public async Task StartAsync()
        {
            await _startLock.WaitAsync();
            try
            {
                if (_app != null || _disposed) return;

                var builder = WebApplication.CreateSlimBuilder();
                builder.Logging.ClearProviders();
                // 端口 0：由系统分配空闲端口，多个播放窗口或快速重开时不会冲突
                builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0));

                var app = builder.Build();
                app.MapGet("/video", context => HandleAsync(context, context.Request.Query["url"].ToString(), isTopLevel: true));
                app.MapGet("/proxy/{token}", context =>
                    HandleAsync(context, M3U8Parser.DecodeProxyUrl(context.Request.RouteValues["token"]?.ToString() ?? string.Empty), isTopLevel: false));

                await app.StartAsync();
                if (_disposed)
                {
                    // 启动期间窗口已关闭
                    await app.StopAsync();
                    await app.DisposeAsync();
                    return;
                }
                _baseUrl = app.Urls.First().TrimEnd('/');
                _app = app;
            }
            finally
            {
                _startLock.Release();
            }
        }

        public void Stop()
        {
            var app = _app;
            _app = null;
            if (app == null) return;

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                app.StopAsync(cts.Token).GetAwaiter().GetResult();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // 停止失败时忽略，端口随进程释放
            }
            _allowedUrls.Clear();
            _segmentCache.Clear();
        }

        public string GetProxyUrl(string actualUrl)
        {
            if (!IsRunning || string.IsNullOrEmpty(actualUrl)) return actualUrl;

            _allowedUrls[actualUrl] = 0;
            return $"{_baseUrl}/video?url={Uri.EscapeDataString(actualUrl)}";
        }

        /// <summary>
        /// 与播放器的音轨参数一致：0 为默认音轨（不带参数），N 为 audio_track=N，-1 保持原地址
        /// </summary>
        public void SetAudioTrack(int trackIndex)
        {
            _audioTrack = trackIndex;
            _segmentCache.Clear();
        }

        private async Task HandleAsync(HttpContext context, string? url, bool isTopLevel)
        {
            // 只接受回环地址访问（防 DNS 重绑定）和已登记的地址
            if (context.Request.Host.Host != IPAddress.Loopback.ToString() ||
                string.IsNullOrEmpty(url) || !_allowedUrls.ContainsKey(url))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            if (isTopLevel)
            {
                url = ApplyAudioTrack(url);
            }

            var rangeHeader = context.Request.Headers.Range.ToString();
            var cancellationToken = context.RequestAborted;

            if (!isTopLevel && string.IsNullOrEmpty(rangeHeader) && _segmentCache.Get(url) is { } cached)
            {
                context.Response.ContentType = "video/mp2t";
                context.Response.ContentLength = cached.Length;
                await context.Response.Body.WriteAsync(cached, cancellationToken);
                return;
            }

            using var response = await SendUpstreamAsync(url, rangeHeader, cancellationToken);
            context.Response.StatusCode = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode) return;

            var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            var finalUri = response.RequestMessage?.RequestUri ?? new Uri(url);

            if (contentType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) ||
                finalUri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                var playlist = RewritePlaylist(await response.Content.ReadAsStringAsync(cancellationToken), finalUri);
                var bytes = Encoding.UTF8.GetBytes(playlist);
                context.Response.StatusCode = StatusCodes.Status200OK;
                context.Response.ContentType = "application/vnd.apple.mpegurl";
                context.Response.ContentLength = bytes.Length;
                await context.Response.Body.WriteAsync(bytes, cancellationToken);
                return;
            }

            CopyContentHeaders(response, context.Response);
            var length = response.Content.Headers.ContentLength;

            // 播放列表里的分片整段缓存，便于回退拖动；大文件和 Range 请求直接流式转发
            if (!isTopLevel && string.IsNullOrEmpty(rangeHeader) && length is null or (> 0 and <= MaxCachedSegmentSize))
            {
                var data = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                _segmentCache.Put(url, data);
                await context.Response.Body.WriteAsync(data, cancellationToken);
                return;
            }

            await using var upstream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await upstream.CopyToAsync(context.Response.Body, cancellationToken);
        }

        /// <summary>
        /// 请求云端；401 时用最新的 Cookie 重试一次（登录状态可能已刷新）
        /// </summary>
        private async Task<HttpResponseMessage> SendUpstreamAsync(string url, string rangeHeader, CancellationToken cancellationToken)
        {
            var response = await _httpClient.SendAsync(CreateUpstreamRequest(url, rangeHeader), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                response = await _httpClient.SendAsync(CreateUpstreamRequest(url, rangeHeader), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }
            return response;
        }

        private HttpRequestMessage CreateUpstreamRequest(string url, string rangeHeader)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent", PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version));
            request.Headers.TryAddWithoutValidation("Referer", Referer);

            var cookie = _apiService.GetCookie();
            if (!string.IsNullOrEmpty(cookie))
            {
                request.Headers.TryAddWithoutValidation("Cookie", cookie);
            }
            if (!string.IsNullOrEmpty(rangeHeader))
            {
                request.Headers.TryAddWithoutValidation("Range", rangeHeader);
            }
            return request;
        }

        private string ApplyAudioTrack(string url)
        {
            var track = _audioTrack;
            if (track < 0) return url;

            url = AudioTrackParameter.Replace(url, string.Empty);
            return track > 0 ? url + (url.Contains('?') ? "&" : "?") + $"audio_track={track}" : url;
        }

        /// <summary>
        /// 逐行改写播放列表：地址行和标签中的 URI="..." 改为代理地址，其余标签（密钥、音轨、分段信息）原样保留
        /// </summary>
        private string RewritePlaylist(string content, Uri baseUri)
        {
            var builder = new StringBuilder();
            foreach (var rawLine in content.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                var trimmed = line.Trim();

                if (trimmed.Length == 0)
                {
                    builder.Append(line);
                }
                else if (trimmed.StartsWith('#'))
                {
                    builder.Append(UriAttribute.Replace(line, m => $"URI=\"{ToProxyUrl(m.Groups[1].Value, baseUri)}\""));
                }
                else
                {
                    builder.Append(ToProxyUrl(trimmed, baseUri));
                }
                builder.Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>
        /// 与 M3U8Parser 相同的 URL 安全 Base64 编码，由 M3U8Parser.DecodeProxyUrl 解码
        /// </summary>
        private string ToProxyUrl(string url, Uri baseUri)
        {
            var absoluteUrl = new Uri(baseUri, url).ToString();
            _allowedUrls[absoluteUrl] = 0;

            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(absoluteUrl))
                .Replace('+', '-')
                .Replace('/', '_')
                .Replace("=", "");
            return $"{_baseUrl}/proxy/{encoded}";
        }

        private static void CopyContentHeaders(HttpResponseMessage source, HttpResponse target)
        {
            var headers = source.Content.Headers;
            if (headers.ContentType != null) target.ContentType = headers.ContentType.ToString();
            if (headers.ContentLength.HasValue) target.ContentLength = headers.ContentLength;
            if (headers.ContentRange != null) target.Headers.ContentRange = headers.ContentRange.ToString();
            if (source.Headers.AcceptRanges.Count > 0) target.Headers.AcceptRanges = string.Join(", ", source.Headers.AcceptRanges);
            if (headers.LastModified.HasValue) target.Headers.LastModified = headers.LastModified.Value.ToString("R");
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            _httpClient.Dispose();
        }
    }
}
