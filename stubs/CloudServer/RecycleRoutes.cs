// Stand-in cloud server: the recycle bin endpoints (site "webapi": /rb pages the deleted records,
// /rb/revert puts them back into their folders, /rb/clean removes them for good), answered from
// the records FilesStore marks deleted. A record whose folder is gone or deleted itself comes back
// into the root. Removing asks for the user's security key (CredentialsStore) when he has one.
using System.Text.Json.Nodes;

namespace CloudServer;

public static class RecycleRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("webapi", "/rb", List);
        router.Map("webapi", "/rb/revert", Revert);
        router.Map("webapi", "/rb/clean", Clean);
    }

    private static object Fail(string error) => new { state = false, error };

    private static List<FileRecord> Bin(Call call) =>
        FilesStore.Tree(call.Store, call.User!.UserId).Where(r => r.Deleted)
            .OrderByDescending(r => r.DeletedTime).ThenByDescending(r => long.Parse(r.Id)).ToList();

    /// <summary>A success carries no errno: the client takes any errno as a failure.</summary>
    private static object List(Call call)
    {
        var userId = call.User!.UserId;
        int offset = Math.Max(0, call.IntArg("offset", 0)), limit = Math.Max(1, call.IntArg("limit", 40));
        lock (call.Store.Lock)
        {
            var bin = Bin(call);
            var data = new JsonArray(bin.Skip(offset).Take(limit).Select(r => (JsonNode)new JsonObject
            {
                ["id"] = r.Id, ["fid"] = r.Id, ["file_name"] = r.Name, ["file_size"] = r.Size.ToString(),
                ["type"] = r.IsFolder ? "2" : "1", ["ico"] = r.Extension, ["cid"] = r.OriginalParentId,
                ["parent_name"] = FilesStore.Find(call.Store, userId, r.OriginalParentId)?.Name ?? "根目录",
                ["dtime"] = r.DeletedTime.ToString(), ["pick_code"] = r.PickCode, ["sha1"] = r.Sha1
            }).ToArray());
            var guarded = CredentialsStore.SecurityKey(call.Store, userId).Key.Length > 0;
            return new JsonObject
            {
                ["state"] = true, ["count"] = bin.Count, ["rb_pass"] = guarded ? 1 : 0, ["offset"] = offset, ["limit"] = limit, ["data"] = data
            };
        }
    }

    private static object Revert(Call call)
    {
        var userId = call.User!.UserId;
        var ids = call.ListArg("rid[]");
        lock (call.Store.Lock)
        {
            var records = ids.Select(id => FilesStore.Find(call.Store, userId, id)).ToList();
            if (records.Count == 0 || records.Any(r => r is not { Deleted: true }))
            {
                return Fail("文件不在回收站中");
            }
            foreach (var record in records)
            {
                var folder = FilesStore.Find(call.Store, userId, record!.OriginalParentId);
                record.ParentId = folder is { IsFolder: true } && FilesStore.IsLive(call.Store, userId, folder) ? folder.Id : "0";
                record.Deleted = false;
                record.DeletedTime = 0;
            }
        }
        call.Store.Save();
        return new { state = true, error = "" };
    }

    /// <summary>rid[] names the records to remove, with everything below them; none names the whole bin.</summary>
    private static object Clean(Call call)
    {
        var userId = call.User!.UserId;
        var ids = call.ListArg("rid[]");
        lock (call.Store.Lock)
        {
            var key = CredentialsStore.SecurityKey(call.Store, userId).Key;
            if (key.Length > 0 && call.Arg("password") != key)
            {
                return Fail("安全密钥错误");
            }
            var bin = Bin(call);
            if (ids.Any(id => bin.All(r => r.Id != id)))
            {
                return Fail("文件不在回收站中");
            }
            var tree = FilesStore.Tree(call.Store, userId);
            var removed = new HashSet<string>(ids.Count > 0 ? ids : bin.Select(r => r.Id));
            for (var grown = true; grown;)
            {
                grown = tree.Where(r => removed.Contains(r.ParentId)).Aggregate(false, (any, r) => removed.Add(r.Id) | any);
            }
            tree.RemoveAll(r => removed.Contains(r.Id));
        }
        call.Store.Save();
        return new { state = true, error = "" };
    }
}
