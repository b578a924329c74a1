// Stand-in cloud server: the notes endpoints (site "note": api.php with ac = note_list, search,
// note_detail, note_edit, note_delete, get_category) and the life endpoints for the note and diary
// lists and the diaries (site "life"), answered from NotesStore. A note without a title takes the
// first line of its text; a diary's subject is the first line of its text and its abstract the rest.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class NotesRoutes
{
    private const string Life = "/api/1.0/ios/1.0";

    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("life", Life + "/life/glist", LifeList);
        router.Map("life", Life + "/diary/detail", DiaryDetail);
        router.Map("life", Life + "/diary/add", call => SaveDiary(call, null));
        router.Map("life", Life + "/diary/edit", call => SaveDiary(call, call.Arg("form[diary_id]")));
        router.Map("life", Life + "/diary/delete", DiaryDelete);
        router.Map("note", "/api/2.0/api.php", NoteApi);
    }

    private static object Fail(string message) => new { state = false, code = 1, message, error = message };

    /// <summary>Type 7 pages the notes, type 5 the diaries, newest first.</summary>
    private static object LifeList(Call call)
    {
        var userId = call.User!.UserId;
        int start = Math.Max(0, call.IntArg("start", 0)), limit = Math.Max(1, call.IntArg("limit", 30));
        lock (call.Store.Lock)
        {
            if (call.Arg("type") == "5")
            {
                var diaries = NotesStore.Of(call.Store.Data.Diaries, userId).OrderByDescending(d => d.UserTime).ToList();
                var diaryList = new JsonArray(diaries.Skip(start).Take(limit).Select(d => (JsonNode)new JsonObject { ["info"] = DiaryInfo(d) }).ToArray());
                return new JsonObject { ["state"] = true, ["code"] = 0, ["message"] = "", ["data"] = new JsonObject { ["diary_list"] = diaryList, ["count"] = diaries.Count } };
            }
            if (call.Arg("type") != "7")
            {
                return Fail("unknown type");
            }
            var notes = SortedNotes(call, userId);
            var list = new JsonArray(notes.Skip(start).Take(limit).Select(n => (JsonNode)new JsonObject
            {
                ["user_id"] = long.Parse(userId), ["type"] = 0, ["relation_id"] = long.Parse(n.Id), ["id"] = long.Parse(n.Id),
                ["is_public"] = 0, ["is_home"] = 0, ["top_time"] = 0, ["info"] = NoteInfo(call, userId, n)
            }).ToArray());
            return new JsonObject { ["state"] = true, ["code"] = 0, ["message"] = "", ["data"] = new JsonObject { ["list"] = list, ["count"] = notes.Count, ["is_manager"] = 0 } };
        }
    }

    private static List<NoteRecord> SortedNotes(Call call, string userId) =>
        NotesStore.Of(call.Store.Data.Notes, userId).OrderByDescending(n => n.Updated).ThenByDescending(n => long.Parse(n.Id)).ToList();

    private static JsonObject NoteInfo(Call call, string userId, NoteRecord n)
    {
        var cname = NotesStore.Categories(call.Store, userId).FirstOrDefault(c => c.Cid == n.Cid)?.Name ?? "";
        return new JsonObject
        {
            ["nid"] = n.Id, ["uid"] = userId, ["cid"] = n.Cid, ["cname"] = cname, ["title"] = n.Title, ["content"] = n.Content,
            ["abstract"] = NotesStore.Clip(NotesStore.PlainText(n.Content), 100), ["create_time"] = n.Created.ToString(),
            ["update_time"] = n.Updated.ToString(), ["order_time"] = n.Updated.ToString(), ["is_html"] = "1", ["state"] = "1",
            ["is_msg"] = "0", ["is_public"] = "0", ["is_home"] = "0", ["is_shield"] = "0", ["tags"] = new JsonArray(),
            ["pics"] = new JsonArray(), ["check_status"] = 0
        };
    }

    private static object NoteApi(Call call)
    {
        var userId = call.User!.UserId;
        var ac = call.Arg("ac");
        string nid;
        lock (call.Store.Lock)
        {
            var notes = NotesStore.Of(call.Store.Data.Notes, userId);
            var note = notes.FirstOrDefault(n => n.Id == call.Arg("nid"));
            switch (ac)
            {
                case "get_category":
                    return new JsonObject
                    {
                        ["state"] = true,
                        ["data"] = new JsonArray(NotesStore.Categories(call.Store, userId).Select(c => (JsonNode)new JsonObject
                        {
                            ["cid"] = c.Cid, ["cname"] = c.Name, ["color"] = c.Color, ["total"] = notes.Count(n => n.Cid == c.Cid)
                        }).ToArray())
                    };
                case "note_list":
                case "search":
                    var q = call.Arg("q");
                    var found = SortedNotes(call, userId).Where(n => ac == "search"
                        ? n.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || NotesStore.PlainText(n.Content).Contains(q, StringComparison.OrdinalIgnoreCase)
                        : call.Arg("cid", "0") == "0" || n.Cid == call.Arg("cid")).ToList();
                    var page = found.Skip(Math.Max(0, call.IntArg("start", 0))).Take(Math.Max(1, call.IntArg("limit", 30)));
                    return new JsonObject
                    {
                        ["state"] = true,
                        ["data"] = new JsonObject { ["list"] = new JsonArray(page.Select(n => (JsonNode)NoteInfo(call, userId, n)).ToArray()), ["count"] = found.Count, ["is_manager"] = 0, ["is_forbid"] = 0 }
                    };
                case "note_detail":
                    // Note ids are unique across users, so the user's own note is found whatever author says.
                    if (note == null)
                    {
                        return Fail("该记事不存在或已删除");
                    }
                    return new JsonObject { ["state"] = true, ["data"] = NoteInfo(call, userId, note) };
                case "note_edit":
                    var content = call.Arg("content");
                    if (NotesStore.PlainText(content).Length == 0)
                    {
                        return Fail("记事内容不能为空");
                    }
                    if (call.Arg("nid").Length > 0 && note == null)
                    {
                        return Fail("该记事不存在或已删除");
                    }
                    if (note == null)
                    {
                        notes.Add(note = new NoteRecord { Id = call.Store.NewId(), Created = Routes.Now() });
                    }
                    note.Content = content;
                    note.Cid = call.Arg("cid", note.Cid.Length > 0 ? note.Cid : "-15");
                    note.Title = call.Arg("title", NotesStore.Clip(NotesStore.FirstLine(NotesStore.PlainText(content)), 30));
                    note.Updated = Routes.Now();
                    nid = note.Id;
                    break;
                case "note_delete":
                    if (note == null)
                    {
                        return Fail("该记事不存在或已删除");
                    }
                    notes.Remove(note);
                    nid = note.Id;
                    break;
                default:
                    Console.WriteLine($"[stand-in] no handler: note api.php ac={ac}");
                    return Fail("unknown ac");
            }
        }
        call.Store.Save();
        return new { state = true, code = 0, message = "", data = new { nid } };
    }

    private static JsonObject DiaryInfo(DiaryRecord d)
    {
        var text = NotesStore.PlainText(d.Content);
        var subject = NotesStore.FirstLine(text);
        var rest = text.Length > 0 ? text[(text.IndexOf(subject, StringComparison.Ordinal) + subject.Length)..].Trim() : "";
        return new JsonObject
        {
            ["diary_id"] = int.Parse(d.Id), ["subject"] = NotesStore.Clip(subject, 50), ["content"] = d.Content,
            ["abstract"] = NotesStore.Clip(rest, 100), ["tags"] = JsonSerializer.Serialize(d.Tags), ["user_time"] = d.UserTime,
            ["weather"] = d.Weather, ["mood"] = d.Mood
        };
    }

    private static DiaryRecord? FindDiary(Call call, string id) =>
        NotesStore.Of(call.Store.Data.Diaries, call.User!.UserId).FirstOrDefault(d => d.Id == id);

    private static object DiaryDetail(Call call)
    {
        lock (call.Store.Lock)
        {
            var diary = FindDiary(call, call.Arg("diary_id"));
            return diary == null ? Fail("日记不存在") : new JsonObject { ["state"] = true, ["data"] = DiaryInfo(diary) };
        }
    }

    /// <summary>Adds a diary (id null) or replaces one's content, time and tags.</summary>
    private static object SaveDiary(Call call, string? id)
    {
        var content = call.Arg("form[content]");
        if (NotesStore.PlainText(content).Length == 0)
        {
            return Fail("日记内容不能为空");
        }
        // add sends form[tags][0], form[tags][1] …; edit repeats form[tags][].
        var tags = call.ListArg("form[tags]");
        if (tags.Count == 0 && call.Form != null && call.Form.TryGetValue("form[tags][]", out var repeated))
        {
            tags = repeated.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim()).ToList();
        }
        DiaryRecord? diary;
        lock (call.Store.Lock)
        {
            diary = id == null ? new DiaryRecord { Id = call.Store.NewId() } : FindDiary(call, id);
            if (diary == null)
            {
                return Fail("日记不存在");
            }
            if (id == null)
            {
                NotesStore.Of(call.Store.Data.Diaries, call.User!.UserId).Add(diary);
                diary.Weather = call.Arg("form[weather]");
                diary.Mood = call.Arg("form[mood]");
            }
            diary.Content = content;
            diary.Tags = tags;
            diary.UserTime = long.TryParse(call.Arg("form[user_time]"), out var time) ? time : Routes.Now();
        }
        call.Store.Save();
        return new { state = true, code = 0, message = "", data = new { diary_id = diary.Id } };
    }

    private static object DiaryDelete(Call call)
    {
        lock (call.Store.Lock)
        {
            var diary = FindDiary(call, call.Arg("diary_id"));
            if (diary == null)
            {
                return Fail("日记不存在");
            }
            NotesStore.Of(call.Store.Data.Diaries, call.User!.UserId).Remove(diary);
        }
        call.Store.Save();
        return new { state = true, code = 0, message = "", data = true };
    }
}
