// Stand-in cloud server: the recent operations endpoints (site "life": recent_browse pages the
// user's history newest first, life_clear empties it), answered from OperationsStore.
using System.Text.Json.Nodes;

namespace CloudServer;

public static class OperationsRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        foreach (var client in new[] { "os_windows", "os_mac", "os_linux" })
        {
            router.Map("life", $"/api/1.0/{client}/1.0/life/recent_browse", List);
            router.Map("life", $"/api/1.0/{client}/1.0/life/life_clear", Clear);
        }
    }

    private static object List(Call call)
    {
        var userId = call.User!.UserId;
        int start = Math.Max(0, call.IntArg("start", 0)), limit = Math.Max(1, call.IntArg("limit", 20));
        lock (call.Store.Lock)
        {
            var entries = NotesStore.Of(call.Store.Data.Operations, userId);
            var list = new JsonArray(entries.Skip(start).Take(limit).Select(e => (JsonNode)new JsonObject
            {
                ["id"] = e.Id, ["file_id"] = e.FileId, ["parent_id"] = e.ParentId, ["parent_name"] = e.ParentName,
                ["file_name"] = e.FileName, ["file_category"] = e.IsFolder ? 0 : 1,
                ["file_type"] = FilesStore.TypeNumber(e.FileName), ["file_size"] = e.Size, ["sha1"] = e.Sha1,
                ["pick_code"] = e.PickCode, ["ico"] = Path.GetExtension(e.FileName).TrimStart('.').ToLowerInvariant(),
                ["type"] = e.Type, ["behavior_type"] = e.Behavior, ["user_id"] = long.Parse(userId), ["create_time"] = e.Created
            }).ToArray());
            return new JsonObject { ["state"] = true, ["message"] = "", ["data"] = new JsonObject { ["list"] = list, ["count"] = entries.Count } };
        }
    }

    /// <summary>This answer carries its state as a number, as the client reads it.</summary>
    private static object Clear(Call call)
    {
        lock (call.Store.Lock)
        {
            NotesStore.Of(call.Store.Data.Operations, call.User!.UserId).Clear();
        }
        call.Store.Save();
        return new { state = 1, error = "" };
    }
}
