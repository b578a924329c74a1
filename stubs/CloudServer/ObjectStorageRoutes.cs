// Stand-in cloud server: the object storage that the app's Aliyun.OSS replacement (stubs/Aliyun.OSS)
// and ChunkUploader's hand-signed requests talk to, and the endpoints that hand out its credentials.
//
// Hosts: virtual-host style https://{bucket}.{Endpoint}/{key} through the proxy (the site is the
// bucket), or path style http://127.0.0.1:{port}/{bucket}/{key} (site "local"), for each bucket in
// Buckets. An object is the file <data folder>/objects/<bucket>/<key>.
// Requests, as the client sends them:
//   PUT    key                           put object; an x-oss-hash-sha1 header must match the bytes
//   POST   key?uploads[&sequential]      initiate a multipart upload, answers the UploadId
//   PUT    key?partNumber=N&uploadId=U   upload a part, answers its ETag header
//   POST   key?uploadId=U                complete (the XML part list); DELETE key?uploadId=U aborts
//   GET    key                           read; signed as the others, or a signed address
//                                        ?OSSAccessKeyId=&Expires=&Signature=&security-token= (SignedUrl)
// Signature check: "Authorization: OSS {id}:{signature}" with an id the stand-in issued (IssueSts)
// that has not expired, x-oss-security-token equal to the token issued with it, and signature =
// base64 HMAC-SHA1(secret, verb \n content-md5 \n content-type \n date \n each x-oss- header as
// "lowercase-name:value\n" in name order, then /bucket/key and "?" the subresources sorted, as
// "name" or "name=value", joined by "&"). A failure answers the storage's XML error (Code
// AccessDenied, InvalidAccessKeyId, SecurityTokenExpired, InvalidSecurityToken, SignatureDoesNotMatch,
// InvalidDigest, NoSuchKey, NoSuchUpload, InvalidPart) with status 403, 400 or 404.
// Upload callback: on put and complete, an x-oss-callback header (base64 of the JSON {callbackUrl,
// callbackBody, callbackBodyType}) with x-oss-callback-var (base64 of a JSON object of "x:" values)
// gets ${bucket} ${object} ${size} ${etag} ${mimeType} ${sha1} and ${x:name} filled into the body
// (escaped for its body type), which is posted to the callback URL through the stand-in's own router,
// without a session. A 200 JSON answer is passed back with 200; anything else gives 203 with Code
// CallbackFailed, the object being stored either way.
// Credentials (site "uplb", for the signed-in user): /3.0/getuploadinfo.php answers the endpoint and
// the token address, /3.0/gettoken.php new STS keys (AccessKeyId, AccessKeySecret, SecurityToken,
// Expiration), valid for an hour.
// Helpers for other route files:
//   Endpoint, Buckets                    the storage host (without scheme) and its buckets
//   IssueSts(store, userId)              new STS keys for a user, saved; valid for an hour
//   ObjectPath(bucket, key)              the file of an object
//   SignedUrl(store, userId, bucket, key)  a GET address of an object, valid for an hour
//   PostAsync(url, body, contentType)    posts into the stand-in's own router; (status, answer)
//   RawBodyAsync(call)                   the request's bytes. Bytes that are not UTF-8 text (and any
//                                        body sent as a form) come through only when the router leaves
//                                        the body readable again (Request.EnableBuffering, Position 0).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace CloudServer;

public static class ObjectStorageRoutes
{
    public const string Endpoint = "oss.standin.test";
    public static readonly string[] Buckets = { "ossobjects" };

    private static Router? _router;
    private static string _objects = "data/objects";

    public static void Map(Router router, IConfiguration settings)
    {
        _router = router;
        _objects = Path.Combine(Path.GetFullPath(settings["DataDirectory"] ?? "data", settings["contentRoot"] ?? Directory.GetCurrentDirectory()), "objects");
        foreach (var bucket in Buckets)
        {
            router.Map(bucket, "/*", call => HandleAsync(call, bucket, (call.Context.Request.Path.Value ?? "/")[1..]), needsSession: false);
            router.Map("local", $"/{bucket}/*", call => HandleAsync(call, bucket, (call.Context.Request.Path.Value ?? "")[(bucket.Length + 2)..]), needsSession: false);
        }
        router.Map("uplb", "/3.0/getuploadinfo.php", call => new
        {
            state = true, endpoint = "http://" + Endpoint, gettokenurl = $"https://{call.Context.Request.Host}/3.0/gettoken.php"
        });
        router.Map("uplb", "/3.0/gettoken.php", call =>
        {
            var sts = IssueSts(call.Store, call.User!.UserId);
            return new { StatusCode = 200, sts.AccessKeyId, sts.AccessKeySecret, sts.SecurityToken, Expiration = sts.Expiration.ToString("yyyy-MM-ddTHH:mm:ssZ") };
        });
    }

    public static string ObjectPath(string bucket, string key) => Path.Combine(_objects, bucket, key);

    public static StsRecord IssueSts(Store store, string userId)
    {
        var sts = new StsRecord
        {
            AccessKeyId = "STS." + Guid.NewGuid().ToString("N")[..20], AccessKeySecret = Guid.NewGuid().ToString("N"),
            SecurityToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)), UserId = userId, Expiration = DateTime.UtcNow.AddHours(1)
        };
        lock (store.Lock)
        {
            foreach (var old in store.Data.StsCredentials.Where(s => s.Value.Expiration < DateTime.UtcNow).Select(s => s.Key).ToList())
            {
                store.Data.StsCredentials.Remove(old);
            }
            store.Data.StsCredentials[sts.AccessKeyId] = sts;
        }
        store.Save();
        return sts;
    }

    public static string SignedUrl(Store store, string userId, string bucket, string key)
    {
        var sts = IssueSts(store, userId);
        var expires = Routes.Now() + 3600;
        var signature = Sign(sts.AccessKeySecret, $"GET\n\n\n{expires}\n/{bucket}/{key}?security-token={sts.SecurityToken}");
        return $"https://{bucket}.{Endpoint}/{string.Join("/", key.Split('/').Select(Uri.EscapeDataString))}?OSSAccessKeyId={sts.AccessKeyId}" +
               $"&Expires={expires}&Signature={Uri.EscapeDataString(signature)}&security-token={Uri.EscapeDataString(sts.SecurityToken)}";
    }

    public static async Task<(int Status, string Answer)> PostAsync(string url, string body, string contentType)
    {
        var uri = new Uri(url);
        var context = new DefaultHttpContext();
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Request.Method = "POST";
        context.Request.Scheme = uri.Scheme;
        context.Request.Host = new HostString(uri.Host);
        context.Request.Path = Uri.UnescapeDataString(uri.AbsolutePath);
        context.Request.QueryString = new QueryString(uri.Query);
        context.Request.ContentType = contentType;
        context.Request.ContentLength = bytes.Length;
        context.Request.Body = new MemoryStream(bytes);
        var answer = new MemoryStream();
        context.Response.Body = answer;
        await _router!.HandleAsync(context);
        return (context.Response.StatusCode, Encoding.UTF8.GetString(answer.ToArray()));
    }

    private static string Sign(string secret, string text) =>
        Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text)));

    private static string Hex(byte[] hash) => Convert.ToHexString(hash);

    private static async Task<object?> Error(Call call, int status, string code, string message)
    {
        call.Context.Response.StatusCode = status;
        call.Context.Response.ContentType = "application/xml";
        await call.Context.Response.WriteAsync(new XElement("Error", new XElement("Code", code), new XElement("Message", message),
            new XElement("RequestId", Guid.NewGuid().ToString("N")[..24])).ToString());
        return null;
    }

    private static async Task<object?> Xml(Call call, XElement xml)
    {
        call.Context.Response.ContentType = "application/xml";
        await call.Context.Response.WriteAsync(xml.ToString());
        return null;
    }

    /// <summary>The request's bytes: the raw body when the router left it readable, else its text.</summary>
    public static async Task<byte[]> RawBodyAsync(Call call)
    {
        var body = call.Context.Request.Body;
        if (!body.CanSeek)
        {
            return Encoding.UTF8.GetBytes(call.Body);
        }
        body.Position = 0;
        using var copy = new MemoryStream();
        await body.CopyToAsync(copy);
        return copy.ToArray();
    }

    /// <summary>Null when the request is signed with live STS keys, else the error code.</summary>
    private static string? Authorize(Call call, string bucket, string key)
    {
        var request = call.Context.Request;
        var query = request.Query;
        var signed = query.ContainsKey("Signature");
        string id, signature, token, date;
        if (signed)
        {
            (id, signature, token, date) = (query["OSSAccessKeyId"].ToString(), query["Signature"].ToString(), query["security-token"].ToString(), query["Expires"].ToString());
            if (!long.TryParse(date, out var expires) || expires < Routes.Now())
            {
                return "AccessDenied";
            }
        }
        else
        {
            var authorization = request.Headers.Authorization.ToString();
            var colon = authorization.LastIndexOf(':');
            if (!authorization.StartsWith("OSS ", StringComparison.Ordinal) || colon < 0)
            {
                return "AccessDenied";
            }
            (id, signature, token, date) = (authorization[4..colon], authorization[(colon + 1)..], request.Headers["x-oss-security-token"].ToString(), request.Headers.Date.ToString());
        }
        StsRecord? sts;
        lock (call.Store.Lock)
        {
            sts = call.Store.Data.StsCredentials.GetValueOrDefault(id);
        }
        if (sts == null)
        {
            return "InvalidAccessKeyId";
        }
        if (sts.Expiration < DateTime.UtcNow && !signed)
        {
            return "SecurityTokenExpired";
        }
        if (token != sts.SecurityToken)
        {
            return "InvalidSecurityToken";
        }
        var headers = request.Headers.Where(h => h.Key.StartsWith("x-oss-", StringComparison.OrdinalIgnoreCase))
            .Select(h => (Name: h.Key.ToLowerInvariant(), Value: h.Value.ToString().Trim())).OrderBy(h => h.Name, StringComparer.Ordinal);
        var subresources = query.Where(q => !signed || q.Key == "security-token").OrderBy(q => q.Key, StringComparer.Ordinal)
            .Select(q => q.Value.ToString().Length == 0 ? q.Key : $"{q.Key}={q.Value}").ToList();
        var text = new StringBuilder().Append(request.Method).Append('\n').Append(request.Headers["Content-MD5"].ToString()).Append('\n')
            .Append(signed ? "" : request.ContentType).Append('\n').Append(date).Append('\n');
        foreach (var (name, value) in signed ? Enumerable.Empty<(string, string)>() : headers)
        {
            text.Append(name).Append(':').Append(value).Append('\n');
        }
        text.Append('/').Append(bucket).Append('/').Append(key);
        if (subresources.Count > 0)
        {
            text.Append('?').Append(string.Join("&", subresources));
        }
        return Sign(sts.AccessKeySecret, text.ToString()) == signature ? null : "SignatureDoesNotMatch";
    }

    private static async Task<object?> HandleAsync(Call call, string bucket, string key)
    {
        var request = call.Context.Request;
        var query = request.Query;
        if (key.Length == 0 || key.Split('/').Any(part => part is "" or "." or ".."))
        {
            return await Error(call, 400, "InvalidObjectName", "The object name is not valid.");
        }
        var denied = Authorize(call, bucket, key);
        if (denied != null)
        {
            return await Error(call, 403, denied, "The request is not signed with valid credentials.");
        }
        var path = ObjectPath(bucket, key);
        var parts = Path.Combine(_objects, ".uploads", query["uploadId"].ToString());
        switch (request.Method)
        {
            case "GET":
                if (!File.Exists(path))
                {
                    return await Error(call, 404, "NoSuchKey", "The specified key does not exist.");
                }
                call.Context.Response.ContentType = "application/octet-stream";
                await call.Context.Response.SendFileAsync(path);
                return null;
            case "POST" when query.ContainsKey("uploads"):
                var uploadId = Guid.NewGuid().ToString("N").ToUpperInvariant();
                Directory.CreateDirectory(Path.Combine(_objects, ".uploads", uploadId));
                File.WriteAllText(Path.Combine(_objects, ".uploads", uploadId, "key"), bucket + "/" + key);
                return await Xml(call, new XElement("InitiateMultipartUploadResult", new XElement("Bucket", bucket), new XElement("Key", key), new XElement("UploadId", uploadId)));
        }
        var upload = query.ContainsKey("uploadId");
        if (upload && (!query["uploadId"].ToString().All(char.IsLetterOrDigit) || !File.Exists(Path.Combine(parts, "key"))
                       || File.ReadAllText(Path.Combine(parts, "key")) != bucket + "/" + key))
        {
            return await Error(call, 404, "NoSuchUpload", "The specified upload does not exist.");
        }
        var body = await RawBodyAsync(call);
        switch (request.Method)
        {
            case "PUT" when upload && int.TryParse(query["partNumber"], out _):
                await File.WriteAllBytesAsync(Path.Combine(parts, query["partNumber"].ToString()), body);
                call.Context.Response.Headers.ETag = $"\"{Hex(MD5.HashData(body))}\"";
                return null;
            case "PUT":
                var sha1 = request.Headers["x-oss-hash-sha1"].ToString();
                if (sha1.Length > 0 && !sha1.Equals(Hex(SHA1.HashData(body)), StringComparison.OrdinalIgnoreCase))
                {
                    return await Error(call, 400, "InvalidDigest", "The content does not match x-oss-hash-sha1.");
                }
                return await StoreAsync(call, bucket, key, body, null);
            case "DELETE" when upload:
                Directory.Delete(parts, true);
                call.Context.Response.StatusCode = 204;
                return null;
            case "POST" when upload:
                var data = new MemoryStream();
                foreach (var part in XDocument.Parse(Encoding.UTF8.GetString(body)).Descendants("Part"))
                {
                    var file = Path.Combine(parts, int.TryParse((string?)part.Element("PartNumber"), out var number) ? number.ToString() : "-");
                    if (!File.Exists(file) || $"\"{Hex(MD5.HashData(await File.ReadAllBytesAsync(file)))}\"" != (string?)part.Element("ETag"))
                    {
                        return await Error(call, 400, "InvalidPart", "One or more of the specified parts could not be found.");
                    }
                    await data.WriteAsync(await File.ReadAllBytesAsync(file));
                }
                Directory.Delete(parts, true);
                return await StoreAsync(call, bucket, key, data.ToArray(),
                    new XElement("CompleteMultipartUploadResult", new XElement("Bucket", bucket), new XElement("Key", key)));
            default:
                return await Error(call, 405, "MethodNotAllowed", "The specified method is not allowed.");
        }
    }

    /// <summary>Writes the object, then runs its callback: the callback's answer, or the storage's own (xml or empty).</summary>
    private static async Task<object?> StoreAsync(Call call, string bucket, string key, byte[] data, XElement? answer)
    {
        var path = ObjectPath(bucket, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, data);
        var etag = $"\"{Hex(MD5.HashData(data))}\"";
        call.Context.Response.Headers.ETag = etag;
        var header = call.Context.Request.Headers["x-oss-callback"].ToString();
        if (header.Length == 0)
        {
            return answer == null ? null : await Xml(call, answer);
        }
        var callback = JsonNode.Parse(Convert.FromBase64String(header))!;
        var varHeader = call.Context.Request.Headers["x-oss-callback-var"].ToString();
        var vars = varHeader.Length > 0 ? JsonNode.Parse(Convert.FromBase64String(varHeader))!.AsObject() : new JsonObject();
        var type = (string?)callback["callbackBodyType"] ?? "application/x-www-form-urlencoded";
        Func<string, string> escape = type.Contains("json") ? v => JsonEncodedText.Encode(v).ToString() : Uri.EscapeDataString;
        var values = new Dictionary<string, string>
        {
            ["bucket"] = bucket, ["object"] = key, ["size"] = data.Length.ToString(), ["etag"] = etag.Trim('"'),
            ["mimeType"] = "application/octet-stream", ["sha1"] = Hex(SHA1.HashData(data))
        };
        foreach (var (name, value) in vars)
        {
            values[name] = value?.ToString() ?? "";
        }
        var body = (string?)callback["callbackBody"] ?? "";
        foreach (var (name, value) in values)
        {
            body = body.Replace("${" + name + "}", escape(value));
        }
        var (status, reply) = await PostAsync((string?)callback["callbackUrl"] ?? "", body, type);
        try
        {
            if (status == 200 && JsonNode.Parse(reply) is JsonObject)
            {
                call.Context.Response.ContentType = "application/json";
                await call.Context.Response.WriteAsync(reply);
                return null;
            }
        }
        catch (JsonException)
        {
        }
        Console.WriteLine($"[stand-in] object storage callback failed: {status} {reply}");
        return await Error(call, 203, "CallbackFailed", "Error status : " + status + ".");
    }
}
