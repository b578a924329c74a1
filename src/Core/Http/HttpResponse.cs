/*
 * Holds the result of an HTTP call, with the body either buffered in ContentBytes or left open as
 * ContentStream. The string and JSON helpers read only ContentBytes, so a body held only as a
 * stream looks empty to them, and Dispose closes only the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Talrovik.Core.Http
{
    /// <summary>
    /// HTTP 响应描述
    /// </summary>
    public class HttpResponse : IDisposable
    {
        public bool IsSuccess { get; set; }

        public int StatusCode { get; set; }

        public string? ReasonPhrase { get; set; }

        public byte[]? ContentBytes { get; set; }

        public Stream? ContentStream { get; set; }

        public string? ErrorMessage { get; set; }

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// 以 UTF-8 读取响应体
        /// </summary>
        public string GetContentAsString()
        {
            if (ContentBytes != null)
            {
                // Bytes are decoded as UTF-8 whatever charset the response headers declare.
                return Encoding.UTF8.GetString(ContentBytes);
            }
            return string.Empty;
        }

        /// <summary>
        /// 将响应体反序列化为 JSON 对象
        /// </summary>
        public T? GetContentAsJson<T>()
        {
            var content = GetContentAsString();
            // A missing or empty body gives default(T) instead of a deserialization error, while
            // malformed JSON still throws from JsonSerializer.
            if (string.IsNullOrEmpty(content))
            {
                return default;
            }
            return JsonSerializer.Deserialize<T>(content);
        }

        public void Dispose()
        {
            ContentStream?.Dispose();
        }
    }
}
