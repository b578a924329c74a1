// Stand-in cloud server: the backup endpoints, answered from BackupStore and the user's FilesStore
// tree: the backup folder (proapi getpackage with sys_dir=70, made in the root as "备份" and below it
// one folder per path), its listing (ufile/files?sys_dir=70), the same-content check
// (ufile/get_by_sha1s), the backup records (backup/record, action list/detail/add/clear), the
// auto-backup log, and the phone-backup lists (photo albums, contacts, text messages, chat files,
// bookmarks).
// Stand-in only: /standin/backup_item?user=NAME&category=photos|contacts|sms|wechat|bookmarks&name=..
// [&detail=..&count=N&size=N] adds an entry to a phone-backup list (the desktop client only reads them).
//
// Backup's uploads and downloads go through UploadRoutes, ObjectStorageRoutes and DownloadRoutes.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class BackupRoutes
{
    private const string PackageFolderName = "备份";

    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("proapi", "/android/1.0/files/getpackage", Package);
        router.Map("proapi", "/android/2.0/ufile/files", PackageList);
        router.Map("proapi", "/android/2.0/ufile/get_by_sha1s", BySha1);
        router.Map("proapi", "/android/2.0/backup/record", Record);
        router.Map("proapi", "/android/2.0/photo/albumlist", call => Items(call, "photos", i => new
        {
            album_id = i.Id, album_name = i.Name, photo_count = i.Count, album_cover = i.Detail, update_time = i.Time
        }, list => new { list }));
        router.Map("ictxl", "/app/1.1/web/1.2/snapshot/web_get_contacts", call => Items(call, "contacts", i => new
        {
            id = i.Id, name = i.Name, tel = i.Detail.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => new Dictionary<string, int> { [t] = 1 })
        }, list => new { contact = list, count = list.Count }));
        router.Map("smsbackup", "/api/1.0/web/1.0/sms/contacts", call => Items(call, "sms", i => new
        {
            id = i.Id, contact_name = i.Name, contact_addr = i.Name, content = i.Detail, sms_count = i.Count, send_time = i.Time
        }, list => new { list, count = list.Count }));
        router.Map("proapi", "/android/2.0/backup/wxlist", call => Items(call, "wechat", i => new
        {
            file_id = i.Id, file_name = i.Name, file_size = i.Size.ToString(), user_ptime = i.Time.ToString(), ico = i.Detail, thumb_url = ""
        }, list => new { list, count = list.Count }));
        router.Map("bookmark", "/api/bookmark_list.php", call => Items(call, "bookmarks", i => new
        {
            bookmark_id = i.Id, bookmark_name = i.Name, bookmark_url = i.Detail, bookmark_folder = 0, add_time = i.Time
        }, list => new { data = list, count = list.Count }));
        foreach (var client in new[] { "os_windows", "os_mac", "os_linux" })
        {
            router.Map("proapi", $"/app/1.1/{client}/1.2/history/add_auto_sync_log", AutoSyncLog);
        }
        router.Map("local", "/standin/backup_item", AddItem, needsSession: false);
    }

    private static object Fail(string error, int errno = 990002) => new { state = false, errno, error, message = error };

    /// <summary>The same host's sibling site, e.g. ("proapi.a.b", "webapi") gives "webapi.a.b".</summary>
    private static string Sibling(Call call, string site)
    {
        var host = call.Context.Request.Host.Host;
        return site + host[host.IndexOf('.')..];
    }

    private static bool IsLiveFolder(Call call, string userId, string id) =>
        FilesStore.Find(call.Store, userId, id) is { IsFolder: true } folder && FilesStore.IsLive(call.Store, userId, folder);

    /// <summary>The user's backup folder, made when asked to; null when there is none.</summary>
    private static string? PackageFolder(Call call, string userId, bool create)
    {
        string? id;
        lock (call.Store.Lock)
        {
            if (call.Store.Data.BackupFolders.TryGetValue(userId, out id) && IsLiveFolder(call, userId, id))
            {
                return id;
            }
            if (!create)
            {
                return null;
            }
            id = FilesStore.AddFolder(call.Store, userId, "0", PackageFolderName).Id;
            call.Store.Data.BackupFolders[userId] = id;
        }
        call.Store.Save();
        return id;
    }

    private static object Package(Call call)
    {
        var userId = call.User!.UserId;
        if (call.Arg("sys_dir") != "70")
        {
            return Fail("sys_dir not kept by the stand-in");
        }
        var create = call.Arg("is_create") == "1";
        var cid = PackageFolder(call, userId, create);
        foreach (var name in call.Arg("path").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (cid == null)
            {
                break;
            }
            var parent = cid;
            cid = FilesStore.Children(call.Store, userId, parent).FirstOrDefault(r => r.IsFolder && r.Name == name)?.Id
                  ?? (create ? FilesStore.AddFolder(call.Store, userId, parent, name).Id : null);
        }
        return cid == null ? Fail("备份目录不存在", 20130827) : new { state = true, cid };
    }

    private static object PackageList(Call call)
    {
        var userId = call.User!.UserId;
        if (call.Arg("sys_dir") != "70")
        {
            return Fail("sys_dir not kept by the stand-in");
        }
        var folder = PackageFolder(call, userId, false);
        var records = folder == null ? new List<FileRecord>() : FilesStore.Children(call.Store, userId, folder);
        var ordered = (call.Arg("asc") == "1" ? records.OrderBy(r => r.Modified) : records.OrderByDescending(r => r.Modified)).ThenByDescending(r => long.Parse(r.Id)).ToList();
        var blobBase = $"https://{Sibling(call, "webapi")}/files/blob/";
        var data = new JsonArray(ordered.Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 50))).Select(r =>
        {
            var item = FilesStore.ListItem(r, blobBase);
            item["pt"] = r.Modified.ToString();
            return (JsonNode)item;
        }).ToArray());
        return new JsonObject { ["state"] = true, ["count"] = ordered.Count, ["data"] = data };
    }

    /// <summary>The files in folder cid whose content is one of sha1s: sha1 → file id.</summary>
    private static object BySha1(Call call)
    {
        var wanted = call.ListArg("sha1s").Select(s => s.ToUpperInvariant()).ToHashSet();
        var found = FilesStore.Children(call.Store, call.User!.UserId, call.Arg("cid", "0"))
            .Where(r => !r.IsFolder && wanted.Contains(r.Sha1)).GroupBy(r => r.Sha1).ToDictionary(g => g.Key, g => g.First().Id);
        return new { state = true, data = found };
    }

    private static object RecordJson(BackupRecord r) => new
    {
        record_id = r.RecordId, backup_type = r.BackupType, backup_size = r.Size, backup_count = r.Count, device_name = r.DeviceName,
        is_auto = r.IsAuto ? 1 : 0, record_content = r.Content, create_time = r.Created
    };

    private static object Record(Call call)
    {
        var action = call.Arg("action");
        lock (call.Store.Lock)
        {
            var records = NotesStore.Of(call.Store.Data.BackupRecords, call.User!.UserId);
            var type = call.IntArg("backup_type", 0);
            switch (action)
            {
                case "list":
                    return new
                    {
                        state = true,
                        data = records.Where(r => r.BackupType == type).OrderByDescending(r => r.Created).ThenByDescending(r => long.Parse(r.RecordId))
                            .Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 20))).Select(RecordJson)
                    };
                case "detail":
                    var record = records.FirstOrDefault(r => r.RecordId == call.Arg("record_id"));
                    if (record == null)
                    {
                        return Fail("备份记录不存在");
                    }
                    var answer = JsonSerializer.SerializeToNode(RecordJson(record))!.AsObject();
                    answer["state"] = true;
                    return answer;
                case "add":
                    var added = new BackupRecord
                    {
                        RecordId = call.Store.NewId(), BackupType = type, Size = long.TryParse(call.Arg("backup_size"), out var size) ? size : 0,
                        Count = call.IntArg("backup_count", 0), DeviceName = call.Arg("device_name"), IsAuto = call.Arg("is_auto") == "1",
                        Content = call.Arg("record_content"), Created = Routes.Now()
                    };
                    records.Add(added);
                    call.Store.Save();
                    return new { state = true, data = new { record_id = added.RecordId } };
                case "clear":
                    records.RemoveAll(r => r.BackupType == type);
                    call.Store.Save();
                    return new { state = true };
                default:
                    Console.WriteLine($"[stand-in] no handler: backup/record action={action}");
                    return Fail("unknown action");
            }
        }
    }

    private static object AutoSyncLog(Call call)
    {
        lock (call.Store.Lock)
        {
            call.Store.Data.AutoSyncLogs[call.User!.UserId] = call.Store.Data.AutoSyncLogs.GetValueOrDefault(call.User.UserId) + 1;
        }
        call.Store.Save();
        return new { state = true };
    }

    private static object Items<T>(Call call, string category, Func<BackupItem, T> item, Func<List<T>, object> data)
    {
        lock (call.Store.Lock)
        {
            var items = NotesStore.Of(call.Store.Data.BackupItems, call.User!.UserId).Where(i => i.Category == category).OrderByDescending(i => i.Time)
                .Skip(Math.Max(0, call.IntArg("start", call.IntArg("offset", 0)))).Take(Math.Max(1, call.IntArg("limit", 200))).Select(item).ToList();
            return new { state = true, data = data(items) };
        }
    }

    private static object AddItem(Call call)
    {
        var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
        if (user == null || call.Arg("category") is not ("photos" or "contacts" or "sms" or "wechat" or "bookmarks"))
        {
            return new { state = false };
        }
        var item = new BackupItem
        {
            Id = call.Store.NewId(), Category = call.Arg("category"), Name = call.Arg("name"), Detail = call.Arg("detail"),
            Count = call.IntArg("count", 0), Size = long.TryParse(call.Arg("size"), out var size) ? size : 0, Time = Routes.Now()
        };
        lock (call.Store.Lock)
        {
            NotesStore.Of(call.Store.Data.BackupItems, user.UserId).Add(item);
        }
        call.Store.Save();
        return new { state = true, id = item.Id };
    }
}
