// Stand-in for the Aliyun.OSS SDK package (the client), used by Talrovik's ChunkUploader and UploadService: signed object-storage HTTP calls.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Aliyun.OSS.Common;

namespace Aliyun.OSS
{
    /// <summary>
    /// Sends the storage requests synchronously with STS credentials. The bucket is put in front of
    /// the endpoint host (virtual-host style) unless the endpoint already starts with it; an IP or
    /// "localhost" endpoint gets path style (/bucket/key) instead. An endpoint without a scheme
    /// gets https.
    /// </summary>
    public class OssClient
    {
        private readonly Uri _endpoint;
        private readonly string _accessKeyId;
        private readonly string _accessKeySecret;
        private readonly string? _securityToken;
        private readonly int _maxErrorRetry;
        private readonly HttpClient _http;

        // One connection pool for every client; callers make a new client per upload and never dispose it.
        private static readonly SocketsHttpHandler SharedHandler = new() { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret, string? securityToken,
            ClientConfiguration? configuration = null)
        {
            var e = (endpoint ?? string.Empty).Trim();
            if (!e.Contains("://")) e = "https://" + e;
            _endpoint = new Uri(e);
            _accessKeyId = accessKeyId;
            _accessKeySecret = accessKeySecret;
            _securityToken = securityToken;
            configuration ??= new ClientConfiguration();
            _maxErrorRetry = Math.Max(0, configuration.MaxErrorRetry);
            _http = new HttpClient(SharedHandler, disposeHandler: false)
            {
                Timeout = configuration.ConnectionTimeout > 0
                    ? TimeSpan.FromMilliseconds(configuration.ConnectionTimeout)
                    : Timeout.InfiniteTimeSpan
            };
        }

        public PutObjectResult PutObject(PutObjectRequest request)
        {
            var content = request.Content;
            if (!content.CanSeek)
            {
                var buffer = new MemoryStream();
                content.CopyTo(buffer);
                buffer.Position = 0;
                content = buffer;
            }
            var start = content.Position;
            var length = content.Length - start;
            using var response = Send(HttpMethod.Put, request.BucketName, request.Key, null,
                () =>
                {
                    content.Position = start;
                    return new StreamSliceContent(content, length, request.OnProgress);
                },
                "application/octet-stream", request.Metadata);
            return new PutObjectResult { HttpStatusCode = response.StatusCode };
        }

        public InitiateMultipartUploadResult InitiateMultipartUpload(InitiateMultipartUploadRequest request)
        {
            using var response = Send(HttpMethod.Post, request.BucketName, request.Key,
                new SortedDictionary<string, string?>(StringComparer.Ordinal) { ["uploads"] = null },
                () => new ByteArrayContent(Array.Empty<byte>()), "application/xml", null);
            var xml = XDocument.Load(response.Content.ReadAsStream());
            var uploadId = xml.Descendants().FirstOrDefault(x => x.Name.LocalName == "UploadId")?.Value;
            if (string.IsNullOrEmpty(uploadId))
                throw new OssException("InvalidResponse", "InitiateMultipartUpload answer has no UploadId");
            return new InitiateMultipartUploadResult { UploadId = uploadId };
        }

        public UploadPartResult UploadPart(UploadPartRequest request)
        {
            var stream = request.InputStream ?? throw new ArgumentException("InputStream is required", nameof(request));
            var start = stream.CanSeek ? stream.Position : 0;
            var length = request.PartSize > 0 ? request.PartSize : stream.Length - start;
            using var response = Send(HttpMethod.Put, request.BucketName, request.Key,
                new SortedDictionary<string, string?>(StringComparer.Ordinal)
                {
                    ["partNumber"] = request.PartNumber.ToString(),
                    ["uploadId"] = request.UploadId
                },
                () =>
                {
                    if (stream.CanSeek) stream.Position = start;
                    return new StreamSliceContent(stream, length, null);
                },
                "application/octet-stream", null);
            var etag = response.Headers.TryGetValues("ETag", out var values) ? values.First() : string.Empty;
            return new UploadPartResult { ETag = etag, PartETag = new PartETag(request.PartNumber, etag) };
        }

        public CompleteMultipartUploadResult CompleteMultipartUpload(CompleteMultipartUploadRequest request)
        {
            var xml = new StringBuilder("<CompleteMultipartUpload>");
            foreach (var part in request.PartETags.OrderBy(p => p.PartNumber))
            {
                xml.Append("<Part><PartNumber>").Append(part.PartNumber).Append("</PartNumber><ETag>")
                   .Append(System.Security.SecurityElement.Escape(part.ETag)).Append("</ETag></Part>");
            }
            xml.Append("</CompleteMultipartUpload>");
            var body = Encoding.UTF8.GetBytes(xml.ToString());
            using var response = Send(HttpMethod.Post, request.BucketName, request.Key,
                new SortedDictionary<string, string?>(StringComparer.Ordinal) { ["uploadId"] = request.UploadId },
                () => new ByteArrayContent(body), "application/xml", request.Metadata);
            return new CompleteMultipartUploadResult { HttpStatusCode = response.StatusCode };
        }

        public void AbortMultipartUpload(AbortMultipartUploadRequest request)
        {
            using var response = Send(HttpMethod.Delete, request.BucketName, request.Key,
                new SortedDictionary<string, string?>(StringComparer.Ordinal) { ["uploadId"] = request.UploadId },
                null, null, null);
        }

        /// <summary>
        /// Signs and sends one request, retrying network failures and 5xx answers. The content
        /// factory is called again for every attempt, so it must rewind its stream. Non-2xx answers
        /// become an OssException with the service's error Code.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string bucket, string key,
            SortedDictionary<string, string?>? subResources, Func<HttpContent>? contentFactory,
            string? contentType, ObjectMetadata? metadata)
        {
            for (var attempt = 0; ; attempt++)
            {
                HttpResponseMessage? response = null;
                try
                {
                    using var message = BuildRequest(method, bucket, key, subResources, contentFactory, contentType, metadata);
                    response = _http.Send(message);
                }
                catch (HttpRequestException) when (attempt < _maxErrorRetry)
                {
                    Thread.Sleep(200 * (attempt + 1));
                    continue;
                }
                catch (TaskCanceledException ex) when (attempt < _maxErrorRetry && ex.InnerException is TimeoutException)
                {
                    continue;
                }

                if (response.IsSuccessStatusCode)
                    return response;
                if ((int)response.StatusCode >= 500 && attempt < _maxErrorRetry)
                {
                    response.Dispose();
                    Thread.Sleep(200 * (attempt + 1));
                    continue;
                }
                using (response)
                    throw ToException(response);
            }
        }

        private HttpRequestMessage BuildRequest(HttpMethod method, string bucket, string key,
            SortedDictionary<string, string?>? subResources, Func<HttpContent>? contentFactory,
            string? contentType, ObjectMetadata? metadata)
        {
            var host = _endpoint.Host;
            var pathStyle = _endpoint.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6
                            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
            if (!pathStyle && !host.StartsWith(bucket + ".", StringComparison.OrdinalIgnoreCase))
                host = bucket + "." + host;

            var escapedKey = string.Join("/", key.Split('/').Select(Uri.EscapeDataString));
            var url = new StringBuilder(_endpoint.Scheme).Append("://").Append(host);
            if (!_endpoint.IsDefaultPort) url.Append(':').Append(_endpoint.Port);
            url.Append('/');
            if (pathStyle) url.Append(Uri.EscapeDataString(bucket)).Append('/');
            url.Append(escapedKey);
            if (subResources is { Count: > 0 })
            {
                url.Append('?').Append(string.Join("&", subResources.Select(kv =>
                    kv.Value == null ? kv.Key : kv.Key + "=" + Uri.EscapeDataString(kv.Value))));
            }

            var message = new HttpRequestMessage(method, url.ToString());
            if (contentFactory != null)
            {
                message.Content = contentFactory();
                if (contentType != null)
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            }

            var ossHeaders = new SortedDictionary<string, string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(_securityToken))
                ossHeaders["x-oss-security-token"] = _securityToken;
            if (metadata != null)
            {
                foreach (var (name, value) in metadata.Headers)
                {
                    if (name.StartsWith("x-oss-", StringComparison.OrdinalIgnoreCase))
                        ossHeaders[name.ToLowerInvariant()] = value;
                    else
                        message.Headers.TryAddWithoutValidation(name, value);
                }
            }
            foreach (var (name, value) in ossHeaders)
                message.Headers.TryAddWithoutValidation(name, value);

            var date = DateTime.UtcNow.ToString("r");
            message.Headers.TryAddWithoutValidation("Date", date);

            // Verb, Content-MD5 (not sent, so empty), Content-Type, Date, the sorted x-oss- headers,
            // then /bucket/key with the sorted subresources.
            var toSign = new StringBuilder()
                .Append(method.Method).Append('\n')
                .Append('\n')
                .Append(message.Content != null ? contentType : null).Append('\n')
                .Append(date).Append('\n');
            foreach (var (name, value) in ossHeaders)
                toSign.Append(name).Append(':').Append(value.Trim()).Append('\n');
            toSign.Append('/').Append(bucket).Append('/').Append(key);
            if (subResources is { Count: > 0 })
            {
                toSign.Append('?').Append(string.Join("&", subResources.Select(kv =>
                    kv.Value == null ? kv.Key : kv.Key + "=" + kv.Value)));
            }

            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_accessKeySecret));
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign.ToString())));
            message.Headers.TryAddWithoutValidation("Authorization", "OSS " + _accessKeyId + ":" + signature);
            return message;
        }

        private static OssException ToException(HttpResponseMessage response)
        {
            var body = response.Content.ReadAsStream();
            string code = "HttpError", text = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
            try
            {
                var root = XDocument.Load(body).Root;
                string? Field(string name) => root?.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
                code = Field("Code") ?? code;
                text = $"{Field("Message") ?? text} (HTTP {(int)response.StatusCode}, Code {code}, RequestId {Field("RequestId")})";
            }
            catch (System.Xml.XmlException)
            {
                // Not an XML error body: keep the status line.
            }
            return new OssException(code, text);
        }

        /// <summary>Sends <c>length</c> bytes of a stream from its current position, reporting progress.</summary>
        private sealed class StreamSliceContent : HttpContent
        {
            private readonly Stream _source;
            private readonly long _length;
            private readonly Action<long, long>? _progress;

            public StreamSliceContent(Stream source, long length, Action<long, long>? progress)
            {
                _source = source;
                _length = length;
                _progress = progress;
            }

            protected override void SerializeToStream(Stream stream, TransportContext? context, CancellationToken cancellationToken)
            {
                var buffer = new byte[81920];
                long sent = 0;
                while (sent < _length)
                {
                    var read = _source.Read(buffer, 0, (int)Math.Min(buffer.Length, _length - sent));
                    if (read <= 0) throw new EndOfStreamException("Stream ended before the declared length");
                    stream.Write(buffer, 0, read);
                    sent += read;
                    _progress?.Invoke(sent, _length);
                }
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            {
                var buffer = new byte[81920];
                long sent = 0;
                while (sent < _length)
                {
                    var read = await _source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, _length - sent)));
                    if (read <= 0) throw new EndOfStreamException("Stream ended before the declared length");
                    await stream.WriteAsync(buffer.AsMemory(0, read));
                    sent += read;
                    _progress?.Invoke(sent, _length);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = _length;
                return true;
            }
        }
    }
}
