// Stand-in cloud server: each user's notes with their categories, and diaries (NotesRoutes answers
// from them). Times are unix seconds. Helpers:
//   NotesStore.Of(map, userId)     the user's list in one of the maps, made on first use
//   NotesStore.Categories(store, userId)  the user's note categories; a new user starts with the
//                                  service's three built-in ones (negative ids) and two of his own
//   NotesStore.PlainText(html)     the text of a body, one line per paragraph or <br>
//   NotesStore.FirstLine(text), Clip(text, n)
using System.Net;
using System.Text.RegularExpressions;

namespace CloudServer;

public sealed class NoteRecord
{
    public string Id { get; set; } = "";
    public string Cid { get; set; } = "";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public long Created { get; set; }
    public long Updated { get; set; }
}

public sealed class NoteCategoryRecord
{
    public string Cid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
}

public sealed class DiaryRecord
{
    public string Id { get; set; } = "";
    public string Content { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public long UserTime { get; set; }
    public string Weather { get; set; } = "";
    public string Mood { get; set; } = "";
}

public sealed partial class StoreData
{
    public Dictionary<string, List<NoteRecord>> Notes { get; set; } = new();
    public Dictionary<string, List<NoteCategoryRecord>> NoteCategories { get; set; } = new();
    public Dictionary<string, List<DiaryRecord>> Diaries { get; set; } = new();
}

public static class NotesStore
{
    /// <summary>Call under the store lock.</summary>
    public static List<T> Of<T>(Dictionary<string, List<T>> map, string userId)
    {
        if (!map.TryGetValue(userId, out var list))
        {
            map[userId] = list = new List<T>();
        }
        return list;
    }

    /// <summary>Call under the store lock.</summary>
    public static List<NoteCategoryRecord> Categories(Store store, string userId)
    {
        if (!store.Data.NoteCategories.TryGetValue(userId, out var list))
        {
            store.Data.NoteCategories[userId] = list = new List<NoteCategoryRecord>
            {
                new() { Cid = "-25", Name = "瞬间", Color = "#FF9800" },
                new() { Cid = "-10", Name = "云收藏", Color = "#2196F3" },
                new() { Cid = "-15", Name = "消息备忘", Color = "#9C27B0" },
                new() { Cid = store.NewId(), Name = "工作", Color = "#4CAF50" },
                new() { Cid = store.NewId(), Name = "生活", Color = "#F44336" }
            };
        }
        return list;
    }

    public static string PlainText(string html) =>
        WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html ?? "", @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", "")).Trim();

    public static string FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    public static string Clip(string text, int length) => text.Length <= length ? text : text[..length];
}
