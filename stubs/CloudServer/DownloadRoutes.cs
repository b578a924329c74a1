// Stand-in cloud server: download addresses. The client asks for a file's address with an ec115 body
// holding "data=" and the m115 text of {"pickcode","app_ver"}; the answer is ec115 too, its "data"
// the m115 text (under the client's key) of {file id: {file_name, file_size, pick_code, sha1,
// url: {url}}}. The address is on the site "down", signed with the store's download secret and
// good for LinkLifetime seconds (then 403, on which the client asks again); it serves the blob
// with single byte ranges (206), so multi-part and resumed downloads fetch real ranges.
// proapi /ios/2.0/ufile/download (the viewers' and players' address) takes the form field data, the
// base64 of the m115 text of {"pick_code"}, and answers {state, data: base64 of the m115 text of
// {url, file_name, file_size, pick_code}}.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudServer;

public sealed partial class StoreData
{
    /// <summary>Signs the download addresses; made on first use.</summary>
    public string DownloadSecret { get; set; } = "";
}

public static class DownloadRoutes
{
    public const long LinkLifetime = 2 * 3600;

    public static void Map(Router router, IConfiguration settings)
    {
        foreach (var client in new[] { "os_windows", "os_mac", "os_linux", "android", "ios" })
        {
            router.Map("proapi", $"/{client}/ufile/downurl", DownUrl);
        }
        router.Map("proapi", "/ios/2.0/ufile/download", Address);
        router.Map("down", "/*", Serve, needsSession: false);
    }

    private static async Task<object?> DownUrl(Call call)
    {
        var request = await Ec115.ReadAsync(call);
        if (request == null)
        {
            return new { state = false, errno = 990002, msg = "参数错误" };
        }
        var (uid, form) = request.Value;
        var data = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(form))["data"] ?? "";
        var plain = Ec115.M115Decode(data, out var key);
        var record = plain == null ? null : OwnFile(call, (string?)JsonNode.Parse(plain)?["pickcode"] ?? "");
        JsonObject answer;
        if (record == null)
        {
            answer = new JsonObject { ["state"] = false, ["errno"] = 50003, ["msg"] = "文件不存在或已删除" };
        }
        else
        {
            var info = new JsonObject
            {
                [record.Id] = new JsonObject
                {
                    ["file_name"] = record.Name, ["file_size"] = record.Size.ToString(), ["pick_code"] = record.PickCode,
                    ["sha1"] = record.Sha1, ["url"] = new JsonObject { ["url"] = Link(call, record) }
                }
            };
            answer = new JsonObject { ["state"] = true, ["errno"] = 0, ["msg"] = "", ["data"] = Ec115.M115Encode(Encoding.UTF8.GetBytes(info.ToJsonString()), key!) };
        }
        await call.Context.Response.Body.WriteAsync(Ec115.Encode(uid, Encoding.UTF8.GetBytes(answer.ToJsonString())).Output);
        return null;
    }

    /// <summary>The user's live file with that pick code, or one a family share lets the user download; else null.</summary>
    private static FileRecord? OwnFile(Call call, string pickCode) =>
        FilesStore.FindByPickCode(call.Store, pickCode) is { } f && !f.Record.IsFolder && FilesStore.IsLive(call.Store, f.UserId, f.Record)
        && (f.UserId == call.User!.UserId || FamilyShareStore.MayReach(call.Store, call.User.UserId, f.UserId, f.Record, FamilyShareStore.Download))
            ? f.Record : null;

    private static object Address(Call call)
    {
        byte[]? key = null, plain = null;
        try
        {
            plain = Ec115.M115Decode(Encoding.UTF8.GetString(Convert.FromBase64String(call.Arg("data"))), out key);
        }
        catch (FormatException)
        {
        }
        var record = plain == null ? null : OwnFile(call, (string?)JsonNode.Parse(plain)?["pick_code"] ?? "");
        if (record == null)
        {
            return new { state = false, errno = 50003, error = "文件不存在或已删除" };
        }
        var answer = new JsonObject { ["url"] = Link(call, record), ["file_name"] = record.Name, ["file_size"] = record.Size, ["pick_code"] = record.PickCode };
        return new { state = true, data = Convert.ToBase64String(Encoding.UTF8.GetBytes(Ec115.M115Encode(Encoding.UTF8.GetBytes(answer.ToJsonString()), key!))) };
    }

    private static string Secret(Store store)
    {
        lock (store.Lock)
        {
            if (store.Data.DownloadSecret.Length > 0)
            {
                return store.Data.DownloadSecret;
            }
            store.Data.DownloadSecret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        }
        store.Save();
        return store.Data.DownloadSecret;
    }

    private static string Sign(Store store, string pickCode, long expires) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret(store)), Encoding.UTF8.GetBytes($"{pickCode}/{expires}")))[..32];

    /// <summary>https://down.&lt;the rest of the asking host&gt;/&lt;pick code&gt;/&lt;expiry&gt;/&lt;signature&gt;/&lt;name&gt;</summary>
    private static string Link(Call call, FileRecord record)
    {
        var expires = Routes.Now() + LinkLifetime;
        var host = string.Join('.', call.Context.Request.Host.Host.Split('.').Skip(1).Prepend("down"));
        return $"https://{host}/{record.PickCode}/{expires}/{Sign(call.Store, record.PickCode, expires)}/{Uri.EscapeDataString(record.Name)}";
    }

    private static async Task<object?> Serve(Call call)
    {
        var response = call.Context.Response;
        var parts = (call.Context.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        var found = parts.Length >= 3 ? FilesStore.FindByPickCode(call.Store, parts[0]) : null;
        if (found is not { } f || !long.TryParse(parts[1], out var expires) || parts[2] != Sign(call.Store, parts[0], expires)
            || expires < Routes.Now() || !FilesStore.IsLive(call.Store, f.UserId, f.Record) || !File.Exists(FilesStore.BlobPath(f.Record.Sha1)))
        {
            response.StatusCode = found == null || parts.Length < 3 ? 404 : 403;
            return null;
        }
        var path = FilesStore.BlobPath(f.Record.Sha1);
        var size = new FileInfo(path).Length;
        long start = 0, end = size - 1;
        var range = call.Context.Request.Headers.Range.ToString();
        response.Headers.AcceptRanges = "bytes";
        response.ContentType = "application/octet-stream";
        if (range.StartsWith("bytes=", StringComparison.Ordinal) && !range.Contains(','))
        {
            var ends = range[6..].Split('-');
            var ok = ends[0].Length > 0
                ? long.TryParse(ends[0], out start) && (ends[1].Length == 0 || long.TryParse(ends[1], out end))
                : long.TryParse(ends[1], out var suffix) && (start = Math.Max(0, size - suffix)) >= 0;
            end = Math.Min(end, size - 1);
            if (!ok || start > end)
            {
                response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                response.Headers.ContentRange = $"bytes */{size}";
                return null;
            }
            response.StatusCode = (int)HttpStatusCode.PartialContent;
            response.Headers.ContentRange = $"bytes {start}-{end}/{size}";
        }
        response.ContentLength = end - start + 1;
        await response.SendFileAsync(path, start, end - start + 1, call.Context.RequestAborted);
        return null;
    }
}
