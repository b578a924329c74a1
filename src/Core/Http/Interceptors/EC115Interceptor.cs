/*
 * Encrypts the bodies of POST requests to a few upload endpoints and decrypts their successful
 * responses with CryptoHelper's EC115 routines. BeforeRequestAsync replaces the content with
 * encrypted bytes marked as form-urlencoded and appends the returned k_ec value to the URL.
 * AfterResponseAsync takes the body from bytes or from the stream, decrypts it and stores the
 * result in ContentBytes. When the helper returns nothing, both steps keep the data unmodified, so
 * the request is still sent and the response still returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Talrovik.Services;

namespace Talrovik.Core.Http.Interceptors
{
    /// <summary>
    /// EC115 加密拦截器（优先级 20）
    /// 处理 115 云盘的上传请求加解密
    /// </summary>
    public class EC115Interceptor : IHttpInterceptor
    {
        /// <summary>
        /// 需要加密的 URL 模式
        /// </summary>
        private static readonly string[] EncryptedUrls = new[]
        {
            "uplb.115.com/4.0/initupload.php",
            "uplb.115.com/3.0/resumeupload.php",
            "uplb.115.com/3.0/sampleinitupload.php"
        };

        public int Priority => 20;  // 优先级 20

        public async Task<HttpRequest> BeforeRequestAsync(HttpRequest request)
        {
            // 仅处理特定 URL
            if (!ShouldEncrypt(request.Url))
                return request;

            // 仅处理 POST 请求
            if (request.Method != HttpMethod.Post)
                return request;

            // 如果没有 Content，直接返回
            if (request.Content == null)
                return request;

            // 读取原始 Payload
            var originalBytes = await request.Content.ReadAsByteArrayAsync();
            // The body is read fully into memory, and an empty body is sent unchanged.
            if (originalBytes == null || originalBytes.Length == 0)
                return request;

            // EC115 加密
            byte[]? encryptedBytes = CryptoHelper.EC115Encode(originalBytes, out string? k_ec);

            // Both the encrypted bytes and a non-empty k_ec are required; without either, the
            // original content and URL are kept.
            if (encryptedBytes == null || string.IsNullOrEmpty(k_ec))
            {
                // 加密失败，回退到原始数据
                return request;
            }

            // 将 k_ec 附加到 URL 参数
            var separator = request.Url.Contains('?') ? '&' : '?';
            // Example: ".../initupload.php" gains "?k_ec=..." and a URL that already has a query
            // gains "&k_ec=..."; the URL still contains the pattern, so the response step
            // recognises it too.
            request.Url = $"{request.Url}{separator}k_ec={k_ec}";

            // 替换为加密后的 Content
            request.Content = new ByteArrayContent(encryptedBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

            return request;
        }

        public async Task<HttpResponse> AfterResponseAsync(HttpRequest request, HttpResponse response)
        {
            // 仅处理特定 URL
            if (!ShouldEncrypt(request.Url))
                return response;

            // 仅处理成功的响应
            if (!response.IsSuccess)
                return response;

            // 读取加密的响应体
            byte[]? encryptedBytes = null;
            
            // Buffered bytes take precedence, and the stream is read only when no bytes exist.
            if (response.ContentBytes != null)
            {
                encryptedBytes = response.ContentBytes;
            }
            else if (response.ContentStream != null)
            {
                using (var ms = new MemoryStream())
                {
                    await response.ContentStream.CopyToAsync(ms);
                    encryptedBytes = ms.ToArray();
                    // ⚠️ 读取后关闭流，防止资源泄漏
                    response.ContentStream.Dispose();
                    // Once the stream is cleared, the body exists only in ContentBytes, and a
                    // later Dispose finds no stream to close.
                    response.ContentStream = null;
                }
            }

            if (encryptedBytes == null || encryptedBytes.Length == 0)
                return response;

            // EC115 解密
            byte[]? decryptedBytes = CryptoHelper.EC115Decode(encryptedBytes);

            // Data that cannot be decoded is still stored in ContentBytes, which matters when it
            // came from the stream, since the stream is already gone.
            if (decryptedBytes == null || decryptedBytes.Length == 0)
            {
                // 解密失败，保留原始数据
                response.ContentBytes = encryptedBytes;
                return response;
            }

            // 更新响应体
            response.ContentBytes = decryptedBytes;

            return response;
        }

        public Task<HttpResponse?> OnErrorAsync(HttpRequest request, Exception exception)
        {
            // 目前无需特殊处理异常，由上层统一处理
            return Task.FromResult<HttpResponse?>(null);
        }

        /// <summary>
        /// 检查 URL 是否需要加密
        /// </summary>
        private static bool ShouldEncrypt(string url)
        {
            // A case-sensitive substring match anywhere in the URL, query string included.
            return EncryptedUrls.Any(pattern => url.Contains(pattern));
        }
    }
}
