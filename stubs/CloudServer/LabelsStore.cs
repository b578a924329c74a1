// Stand-in cloud server: each user's labels, each with its name, colour, place in the list and the
// ids of the files and folders it is on (LabelsRoutes answers from them). A label's files are the
// live ones among those ids. Rules: a name is 1 to 50 characters after trimming and unique among
// the user's labels; a colour is #RRGGBB. Helper for the file endpoints:
//   LabelsStore.SetFileLabels(call, fileIds, labelIds)  gives each file exactly those labels and
//                                                       answers as /files/edit does
namespace CloudServer;

public sealed class LabelRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public int Sort { get; set; }
    public long Created { get; set; }
    public long Updated { get; set; }
    public List<string> FileIds { get; set; } = new();
}

public sealed partial class StoreData
{
    public Dictionary<string, List<LabelRecord>> Labels { get; set; } = new();
}

public static class LabelsStore
{
    /// <summary>Call under the store lock.</summary>
    public static List<LabelRecord> Of(Store store, string userId) => NotesStore.Of(store.Data.Labels, userId);

    /// <summary>The reason a name or colour is refused, or null. Call under the store lock.</summary>
    public static string? Refusal(Store store, string userId, string name, string color, string? ownId = null)
    {
        if (name.Length == 0)
        {
            return "标签名称不能为空";
        }
        if (name.Length > 50)
        {
            return "标签名称不能超过50个字符";
        }
        if (!System.Text.RegularExpressions.Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$"))
        {
            return "标签颜色格式不正确";
        }
        return Of(store, userId).Any(l => l.Name == name && l.Id != ownId) ? "标签名称已存在" : null;
    }

    /// <summary>The live records a label is on. Call under the store lock.</summary>
    public static List<FileRecord> Files(Store store, string userId, LabelRecord label) =>
        label.FileIds.Select(id => FilesStore.Find(store, userId, id))
            .Where(r => r != null && FilesStore.IsLive(store, userId, r)).Select(r => r!).ToList();

    public static object SetFileLabels(Call call, List<string> fileIds, List<string> labelIds)
    {
        var userId = call.User!.UserId;
        lock (call.Store.Lock)
        {
            var labels = Of(call.Store, userId);
            if (fileIds.Count == 0 || fileIds.Any(id => FilesStore.Find(call.Store, userId, id) is not { } r || !FilesStore.IsLive(call.Store, userId, r)))
            {
                return new { state = false, errno = 20130827, error = "文件不存在" };
            }
            if (labelIds.Any(id => labels.All(l => l.Id != id)))
            {
                return new { state = false, errno = 990002, error = "标签不存在" };
            }
            foreach (var label in labels)
            {
                label.FileIds.RemoveAll(fileIds.Contains);
                if (labelIds.Contains(label.Id))
                {
                    label.FileIds.AddRange(fileIds);
                }
            }
        }
        call.Store.Save();
        return new { state = true, error = "", errno = 0 };
    }
}
