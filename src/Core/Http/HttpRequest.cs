/*
 * Describes one HTTP request as mutable settings that interceptors rewrite in place before
 * sending. By default it is a GET with no body and an empty header map, with retry enabled for up
 * to three attempts.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Talrovik.Core.Http
{
    /// <summary>
    /// HTTP 请求描述
    /// </summary>
    public class HttpRequest
    {
        public HttpContent? Content { get; set; }

        public TimeSpan? Timeout { get; set; }

        public string Url { get; set; } = string.Empty;

        public HttpMethod Method { get; set; } = HttpMethod.Get;

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public bool AutoRetry { get; set; } = true;

        public int MaxRetries { get; set; } = 3;
    }
}
