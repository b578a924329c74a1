// Stand-in cloud server: cloud download (offline) tasks, on the web site's /web/lixian/?ct=lixian&ac=...
// (task_lists, add_task_url, task_del, task_clear, get_quota_package_info), answered from
// OfflineStore. The stand-in is the whole network the app sees, so adding an http(s) task fetches
// the link from the stand-in itself at once (its own routes, by the link's host and path) and puts
// the bytes into the user's file tree in the task's folder: the task is then done and names the
// new file, or failed when the link answers no bytes. Magnet and ed2k links have no peers here
// and fail.
// Stand-in only: /standin/file/NAME?text=TEXT (or size=N) serves bytes under a name, a link to add.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class OfflineRoutes
{
    private const int PageSize = 40;
    /// <summary>Tasks a user may add in a month.</summary>
    private const int Quota = 1500;

    private static readonly HttpClient Self = new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });

    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("web", "/web/lixian", call => call.Arg("ac") switch
        {
            "task_lists" => Task.FromResult<object?>(List(call)),
            "add_task_url" => AddTask(call),
            "task_del" => Task.FromResult<object?>(Delete(call)),
            "task_clear" => Task.FromResult<object?>(Clear(call)),
            "get_quota_package_info" => Task.FromResult<object?>(QuotaInfo(call)),
            _ => Task.FromResult<object?>(Refuse("参数错误", 990002))
        });
        router.Map("local", "/standin/file/*", ServeFile, needsSession: false);
    }

    private static object Refuse(string message, int code) =>
        new { state = false, errno = code, errcode = code, error = message, error_msg = message };

    private static int UsedThisMonth(List<OfflineTaskRecord> tasks)
    {
        var now = DateTimeOffset.UtcNow;
        return tasks.Count(t => DateTimeOffset.FromUnixTimeSeconds(t.AddTime) is var added && added.Year == now.Year && added.Month == now.Month);
    }

    private static JsonObject List(Call call)
    {
        var page = Math.Max(1, call.IntArg("page", 1));
        lock (call.Store.Lock)
        {
            var tasks = OfflineStore.Tasks(call.Store, call.User!.UserId);
            var items = new JsonArray();
            foreach (var t in Enumerable.Reverse(tasks).Skip((page - 1) * PageSize).Take(PageSize))
            {
                items.Add(new JsonObject
                {
                    ["info_hash"] = t.InfoHash, ["name"] = t.Name, ["url"] = t.Url, ["status"] = t.Status,
                    ["percentDone"] = t.PercentDone, ["size"] = t.Size, ["rateDownload"] = 0, ["peers"] = 0,
                    ["add_time"] = t.AddTime, ["wp_path_id"] = t.SavePathId, ["file_id"] = t.FileId, ["errtype"] = t.ErrType
                });
            }
            return new JsonObject
            {
                ["state"] = true, ["errno"] = 0, ["error"] = "", ["page"] = page,
                ["page_count"] = Math.Max(1, (tasks.Count + PageSize - 1) / PageSize), ["count"] = tasks.Count,
                ["quota"] = Quota - UsedThisMonth(tasks), ["total"] = Quota, ["tasks"] = items
            };
        }
    }

    private static async Task<object?> AddTask(Call call)
    {
        var userId = call.User!.UserId;
        var url = call.Arg("url").Trim();
        var folderId = call.Arg("wp_path_id", "0");
        var isLink = Uri.TryCreate(url, UriKind.Absolute, out var link) && link.Scheme is "http" or "https" && link.Host.Length > 0;
        var isPeerLink = url.StartsWith("magnet:?xt=urn:btih:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("ed2k://|file|", StringComparison.OrdinalIgnoreCase);
        if (!isLink && !isPeerLink)
        {
            return Refuse(url.Length == 0 ? "请输入下载链接" : "链接格式不正确", 10004);
        }
        var hash = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(url)));
        var task = new OfflineTaskRecord
        {
            InfoHash = hash, Url = url, AddTime = Routes.Now(), SavePathId = folderId,
            Name = isLink ? Uri.UnescapeDataString(link!.Segments[^1].Trim('/')) : url
        };
        lock (call.Store.Lock)
        {
            if (folderId != "0" && !(FilesStore.Find(call.Store, userId, folderId) is { IsFolder: true } folder && FilesStore.IsLive(call.Store, userId, folder)))
            {
                return Refuse("目录不存在", 10006);
            }
            var tasks = OfflineStore.Tasks(call.Store, userId);
            if (tasks.Any(t => t.InfoHash == hash))
            {
                return Refuse("任务已存在", 10008);
            }
            if (UsedThisMonth(tasks) >= Quota)
            {
                return Refuse("本月配额已用完", 10010);
            }
            tasks.Add(task);
        }
        call.Store.Save();

        var (bytes, name, error) = isLink ? await FetchAsync(call, link!) : (null, "", "无法连接到资源");
        var file = bytes == null ? null : FilesStore.AddFile(call.Store, userId, folderId, name, bytes);
        lock (call.Store.Lock)
        {
            task.Name = file?.Name ?? (task.Name.Length > 0 ? task.Name : url);
            task.Status = file == null ? -1 : 2;
            task.PercentDone = file == null ? 0 : 100;
            task.Size = file?.Size ?? 0;
            task.FileId = file?.Id ?? "";
            task.ErrType = error;
        }
        call.Store.Save();
        return new { state = true, errno = 0, info_hash = hash, name = task.Name, url };
    }

    /// <summary>Fetches a link from the stand-in's own routes; a name from Content-Disposition or the path.</summary>
    private static async Task<(byte[]? Bytes, string Name, string Error)> FetchAsync(Call call, Uri link)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{call.Context.Connection.LocalPort}{link.PathAndQuery}");
        request.Headers.Host = link.IsDefaultPort ? link.Host : link.Authority;
        try
        {
            using var response = await Self.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return (null, "", $"HTTP {(int)response.StatusCode}");
            }
            var disposition = response.Content.Headers.ContentDisposition;
            var name = disposition?.FileNameStar ?? disposition?.FileName?.Trim('"');
            if (string.IsNullOrEmpty(name))
            {
                name = Uri.UnescapeDataString(link.Segments[^1].Trim('/'));
            }
            return (await response.Content.ReadAsByteArrayAsync(), name.Length > 0 ? name : link.Host, "");
        }
        catch (HttpRequestException ex)
        {
            return (null, "", ex.Message);
        }
    }

    private static object Delete(Call call)
    {
        var hashes = call.ListArg("hash");
        int removed;
        lock (call.Store.Lock)
        {
            removed = OfflineStore.Tasks(call.Store, call.User!.UserId).RemoveAll(t => hashes.Contains(t.InfoHash));
        }
        if (removed == 0)
        {
            return Refuse("任务不存在", 10012);
        }
        call.Store.Save();
        return new { state = true, errno = 0, error = "" };
    }

    /// <summary>flag=1 clears the finished tasks (their files stay in the tree).</summary>
    private static object Clear(Call call)
    {
        if (call.Arg("flag") != "1")
        {
            return Refuse("参数错误", 990002);
        }
        lock (call.Store.Lock)
        {
            OfflineStore.Tasks(call.Store, call.User!.UserId).RemoveAll(t => t.Status == 2);
        }
        call.Store.Save();
        return new { state = true, errno = 0, error = "" };
    }

    private static object QuotaInfo(Call call)
    {
        lock (call.Store.Lock)
        {
            var vip = call.User!.VipLevel > 0;
            return new
            {
                state = true, errno = 0, quota = Quota, quota_use = UsedThisMonth(OfflineStore.Tasks(call.Store, call.User.UserId)),
                package = vip ? "VIP" : "免费用户", is_vip = vip
            };
        }
    }

    private static async Task<object?> ServeFile(Call call)
    {
        var bytes = call.Arg("size").Length > 0
            ? Enumerable.Range(0, Math.Max(0, call.IntArg("size", 0))).Select(i => (byte)('a' + i % 26)).ToArray()
            : Encoding.UTF8.GetBytes(call.Arg("text", "stand-in file"));
        call.Context.Response.ContentType = "application/octet-stream";
        await call.Context.Response.Body.WriteAsync(bytes);
        return null;
    }
}
