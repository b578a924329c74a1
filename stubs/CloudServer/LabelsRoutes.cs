// Stand-in cloud server: the label endpoints (site "webapi": /label/list with an optional keyword,
// add, edit, delete, and /label/files, a label's files newest first), answered from LabelsStore.
// Failures carry their reason in "message", where the client reads it.
using System.Text.Json.Nodes;

namespace CloudServer;

public static class LabelsRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("webapi", "/label/list", List);
        router.Map("webapi", "/label/add", Add);
        router.Map("webapi", "/label/edit", Edit);
        router.Map("webapi", "/label/delete", call => WithLabel(call, label => LabelsStore.Of(call.Store, call.User!.UserId).Remove(label)));
        router.Map("webapi", "/label/files", Files);
    }

    private static object Fail(string message) => new { state = false, code = 1, message, error = message };

    private static object Done(object? data = null) => new { state = true, code = 0, message = "", data };

    private static JsonObject Item(Call call, LabelRecord l) => new()
    {
        ["id"] = l.Id, ["name"] = l.Name, ["color"] = l.Color, ["sort"] = l.Sort,
        ["count"] = LabelsStore.Files(call.Store, call.User!.UserId, l).Count, ["create_time"] = l.Created, ["update_time"] = l.Updated
    };

    private static object List(Call call)
    {
        int offset = Math.Max(0, call.IntArg("offset", 0)), limit = Math.Max(1, call.IntArg("limit", 100));
        var keyword = call.Arg("keyword").Trim();
        lock (call.Store.Lock)
        {
            var labels = LabelsStore.Of(call.Store, call.User!.UserId)
                .Where(l => l.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.Sort).ToList();
            var list = new JsonArray(labels.Skip(offset).Take(limit).Select(l => (JsonNode)Item(call, l)).ToArray());
            return new JsonObject { ["state"] = true, ["message"] = "", ["data"] = new JsonObject { ["list"] = list, ["total"] = labels.Count } };
        }
    }

    private static object Add(Call call)
    {
        var userId = call.User!.UserId;
        string name = call.Arg("name").Trim(), color = call.Arg("color").Trim();
        JsonObject item;
        lock (call.Store.Lock)
        {
            if (LabelsStore.Refusal(call.Store, userId, name, color) is { } refusal)
            {
                return Fail(refusal);
            }
            var labels = LabelsStore.Of(call.Store, userId);
            var label = new LabelRecord
            {
                Id = call.Store.NewId(), Name = name, Color = color.ToUpperInvariant(), Sort = labels.Select(l => l.Sort + 1).DefaultIfEmpty(1).Max(),
                Created = Routes.Now(), Updated = Routes.Now()
            };
            labels.Add(label);
            item = Item(call, label);
        }
        call.Store.Save();
        return Done(item);
    }

    private static object Edit(Call call)
    {
        string name = call.Arg("name").Trim(), color = call.Arg("color").Trim();
        return WithLabel(call, label =>
        {
            if (LabelsStore.Refusal(call.Store, call.User!.UserId, name, color, label.Id) is { } refusal)
            {
                return refusal;
            }
            label.Name = name;
            label.Color = color.ToUpperInvariant();
            label.Updated = Routes.Now();
            return null;
        });
    }

    /// <summary>Runs a change on the label named by "id"; the change answers a refusal or null.</summary>
    private static object WithLabel(Call call, Func<LabelRecord, object?> change)
    {
        lock (call.Store.Lock)
        {
            var label = LabelsStore.Of(call.Store, call.User!.UserId).FirstOrDefault(l => l.Id == call.Arg("id"));
            if (label == null)
            {
                return Fail("标签不存在");
            }
            if (change(label) is string refusal)
            {
                return Fail(refusal);
            }
        }
        call.Store.Save();
        return Done();
    }

    private static object Files(Call call)
    {
        var userId = call.User!.UserId;
        int offset = Math.Max(0, call.IntArg("offset", 0)), limit = Math.Max(1, call.IntArg("limit", 100));
        lock (call.Store.Lock)
        {
            var label = LabelsStore.Of(call.Store, userId).FirstOrDefault(l => l.Id == call.Arg("label_id"));
            if (label == null)
            {
                return Fail("标签不存在");
            }
            var files = LabelsStore.Files(call.Store, userId, label).OrderByDescending(r => r.Modified).ThenByDescending(r => long.Parse(r.Id)).ToList();
            var data = new JsonArray();
            foreach (var record in files.Skip(offset).Take(limit))
            {
                var item = FilesStore.ListItem(record, $"https://{call.Context.Request.Host}/files/blob/");
                item["fc"] = record.IsFolder ? 0 : 1;
                data.Add(item);
            }
            return new JsonObject { ["state"] = true, ["message"] = "", ["count"] = files.Count, ["offset"] = offset, ["limit"] = limit, ["data"] = data };
        }
    }
}
