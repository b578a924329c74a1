// Stand-in cloud server: the file endpoints (list, info, space, folders, rename, remarks, move,
// copy, delete into the recycle bin, star, top, score, search, image and document addresses, the
// file bytes), answered from the user's tree in FilesStore.
using System.Text.Json.Nodes;

namespace CloudServer;

public static class FilesRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        FilesStore.DataDirectory = Path.GetFullPath(settings["DataDirectory"] ?? "data",
            settings["contentRoot"] ?? Directory.GetCurrentDirectory());

        router.Map("webapi", "/files", List);
        router.Map("webapi", "/files/search", Search);
        router.Map("webapi", "/category/get", Info);
        router.Map("webapi", "/files/index_info", SpaceInfo);
        router.Map("webapi", "/files/add", AddFolder);
        router.Map("webapi", "/files/edit", Edit);
        router.Map("webapi", "/files/move", call => Batch(call, id => FilesStore.Move(call.Store, call.User!.UserId, id, call.Arg("pid", "0"))));
        router.Map("webapi", "/files/copy", call => Batch(call, id => FilesStore.Copy(call.Store, call.User!.UserId, id, call.Arg("pid", "0")) != null));
        router.Map("webapi", "/rb/delete", call => Batch(call, id => FilesStore.MarkDeleted(call.Store, call.User!.UserId, id)));
        router.Map("webapi", "/files/star", call => Flag(call, "file_id", r => r.Star = call.Arg("star") == "1"));
        router.Map("webapi", "/files/top", call => Flag(call, "file_id", r => r.Top = call.Arg("top") == "1"));
        router.Map("webapi", "/files/score", call => Flag(call, "file_id", r => r.Score = Math.Clamp(call.IntArg("score", 0), 0, 5)));
        router.Map("webapi", "/files/image", Image);
        router.Map("webapi", "/files/preview", Preview);
        // The addresses the image and document answers hand out; fetched without the session.
        router.Map("webapi", "/files/blob/*", Blob, needsSession: false);
        // The document viewer's page address on the main site: ?ct=preview&ac=location&pickcode=...
        router.Map("web", "/", Blob, needsSession: false);

        // Stand-in only: puts a file into a user's tree, making the folders on its path.
        // /standin/put?user=demo&path=/a/b.txt with the bytes as a text body or a multipart field "file".
        router.Map("local", "/standin/put", PutFile, needsSession: false);
    }

    private static string BlobBase(Call call) => $"https://{call.Context.Request.Host}/files/blob/";

    private static object Fail(string error, int errno = 990002) => new { state = false, errno, error };

    private static List<FileRecord> Sorted(IEnumerable<FileRecord> records, string order, bool asc)
    {
        // Pinned first, then folders, then the chosen field.
        var grouped = records.OrderByDescending(r => r.Top).ThenByDescending(r => r.IsFolder);
        return (order switch
        {
            "file_name" => asc ? grouped.ThenBy(r => r.Name, StringComparer.Ordinal) : grouped.ThenByDescending(r => r.Name, StringComparer.Ordinal),
            "file_size" => asc ? grouped.ThenBy(r => r.Size) : grouped.ThenByDescending(r => r.Size),
            _ => asc ? grouped.ThenBy(r => r.Modified).ThenBy(r => long.Parse(r.Id)) : grouped.ThenByDescending(r => r.Modified).ThenByDescending(r => long.Parse(r.Id))
        }).ToList();
    }

    private static JsonObject Page(Call call, List<FileRecord> records)
    {
        var offset = Math.Max(0, call.IntArg("offset", 0));
        var limit = Math.Max(1, call.IntArg("limit", 115));
        var data = new JsonArray();
        foreach (var record in records.Skip(offset).Take(limit))
        {
            data.Add(FilesStore.ListItem(record, BlobBase(call)));
        }
        return new JsonObject { ["state"] = true, ["errno"] = 0, ["error"] = "", ["count"] = records.Count, ["offset"] = offset, ["limit"] = limit, ["data"] = data };
    }

    private static object List(Call call)
    {
        var userId = call.User!.UserId;
        var cid = call.Arg("cid", "0");
        lock (call.Store.Lock)
        {
            if (!IsLiveFolder(call, cid))
            {
                return Fail("目录不存在", 20130827);
            }
            // star=1 lists the starred items of the whole tree.
            IEnumerable<FileRecord> records = call.Arg("star") == "1"
                ? FilesStore.Descendants(call.Store, userId, cid).Where(r => r.Star)
                : FilesStore.Children(call.Store, userId, cid);
            if (call.Arg("show_dir", "1") == "0")
            {
                records = records.Where(r => !r.IsFolder);
            }
            if (int.TryParse(call.Arg("type"), out var type) && type > 0)
            {
                records = records.Where(r => !r.IsFolder && FilesStore.TypeNumber(r.Name) == type);
            }
            var answer = Page(call, Sorted(records, call.Arg("o", "user_utime"), call.Arg("asc") == "1"));
            answer["cid"] = cid;
            var path = new JsonArray { new JsonObject { ["cid"] = "0", ["name"] = "根目录", ["pid"] = "" } };
            if (FilesStore.Find(call.Store, userId, cid) is { } current)
            {
                foreach (var folder in FilesStore.PathOf(call.Store, userId, current).Append(current))
                {
                    path.Add(new JsonObject { ["cid"] = folder.Id, ["name"] = folder.Name, ["pid"] = folder.ParentId });
                }
            }
            answer["path"] = path;
            return answer;
        }
    }

    private static bool IsLiveFolder(Call call, string cid) =>
        cid == "0" || (FilesStore.Find(call.Store, call.User!.UserId, cid) is { IsFolder: true } folder && FilesStore.IsLive(call.Store, call.User.UserId, folder));

    private static object Search(Call call)
    {
        var userId = call.User!.UserId;
        var keyword = call.Arg("search_value").Trim();
        if (keyword.Length == 0)
        {
            return Fail("请输入搜索关键词");
        }
        lock (call.Store.Lock)
        {
            var cid = call.Arg("cid", "0");
            if (!IsLiveFolder(call, cid))
            {
                return Fail("目录不存在", 20130827);
            }
            var matches = FilesStore.Descendants(call.Store, userId, cid)
                .Where(r => r.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            if (call.Arg("show_dir", "1") == "0")
            {
                matches = matches.Where(r => !r.IsFolder);
            }
            return Page(call, Sorted(matches, call.Arg("o", "user_utime"), call.Arg("asc") == "1"));
        }
    }

    private static object Info(Call call)
    {
        var userId = call.User!.UserId;
        var byFolder = call.Arg("cid").Length > 0;
        lock (call.Store.Lock)
        {
            var record = FilesStore.Find(call.Store, userId, byFolder ? call.Arg("cid") : call.Arg("fid"));
            // A cid names folders only; a fid names either.
            if (record == null || (byFolder && !record.IsFolder) || !FilesStore.IsLive(call.Store, userId, record))
            {
                return Fail("文件不存在", 20130827);
            }
            var children = record.IsFolder ? FilesStore.Children(call.Store, userId, record.Id) : new List<FileRecord>();
            var paths = new JsonArray { new JsonObject { ["file_id"] = "0", ["file_name"] = "根目录" } };
            foreach (var folder in FilesStore.PathOf(call.Store, userId, record))
            {
                paths.Add(new JsonObject { ["file_id"] = folder.Id, ["file_name"] = folder.Name });
            }
            var size = record.IsFolder ? FilesStore.Descendants(call.Store, userId, record.Id).Sum(r => r.Size) : record.Size;
            return new JsonObject
            {
                ["state"] = true, ["error"] = "",
                [record.IsFolder ? "cid" : "fid"] = record.Id,
                ["pid"] = record.ParentId,
                ["file_name"] = record.Name,
                ["sha1"] = record.Sha1,
                ["file_size"] = size.ToString(),
                ["size"] = FilesStore.SizeText(size),
                ["pick_code"] = record.PickCode,
                ["file_type"] = record.Extension,
                ["file_category"] = record.IsFolder ? "0" : "1",
                ["is_mark"] = record.Star ? "1" : "0",
                ["ptime"] = record.Created.ToString(),
                ["utime"] = record.Modified.ToString(),
                ["open_time"] = record.Modified,
                ["desc"] = record.Desc,
                ["score"] = record.Score,
                ["count"] = children.Count(c => !c.IsFolder).ToString(),
                ["folder_count"] = children.Count(c => c.IsFolder),
                ["paths"] = paths
            };
        }
    }

    private static object SpaceInfo(Call call)
    {
        lock (call.Store.Lock)
        {
            var files = FilesStore.Descendants(call.Store, call.User!.UserId, "0").Where(r => !r.IsFolder).ToList();
            var used = files.Sum(r => r.Size);
            var summary = new JsonObject();
            foreach (var group in files.GroupBy(r => FilesStore.Category(r.Name)))
            {
                var size = group.Sum(r => r.Size);
                summary[group.Key] = new JsonObject
                {
                    ["count"] = group.Count(), ["size"] = size, ["size_format"] = FilesStore.SizeText(size),
                    ["percent"] = used > 0 ? Math.Round(size * 100.0 / used, 2) : 0
                };
            }
            JsonObject Size(long bytes) => new() { ["size"] = bytes, ["size_format"] = FilesStore.SizeText(bytes) };
            var data = new JsonObject
            {
                ["space_info"] = new JsonObject { ["all_total"] = Size(FilesStore.SpaceTotal), ["all_use"] = Size(used), ["all_remain"] = Size(FilesStore.SpaceTotal - used) }
            };
            if (call.Arg("count_space_nums") == "1")
            {
                data["count_space_nums"] = new JsonObject { ["type_summary"] = summary };
            }
            return new JsonObject { ["state"] = true, ["error"] = "", ["data"] = data };
        }
    }

    private static object AddFolder(Call call)
    {
        var userId = call.User!.UserId;
        var pid = call.Arg("pid", "0");
        var name = call.Arg("cname").Trim();
        lock (call.Store.Lock)
        {
            if (name.Length == 0)
            {
                return Fail("请输入文件夹名称");
            }
            if (!IsLiveFolder(call, pid))
            {
                return Fail("目录不存在", 20130827);
            }
            if (FilesStore.Children(call.Store, userId, pid).Any(r => r.IsFolder && r.Name == name))
            {
                return Fail("该目录名称已存在。", 20004);
            }
            var folder = FilesStore.AddFolder(call.Store, userId, pid, name);
            return new { state = true, error = "", errno = 0, cid = folder.Id, cname = folder.Name, file_name = folder.Name };
        }
    }

    /// <summary>
    /// fid with file_name renames, fid with file_desc sets the remarks; file_id with file_label sets
    /// the labels (LabelsStore).
    /// </summary>
    private static object Edit(Call call)
    {
        var userId = call.User!.UserId;
        if (call.Form?.ContainsKey("file_label") == true)
        {
            return LabelsStore.SetFileLabels(call, call.ListArg("file_id"), call.ListArg("file_label"));
        }
        lock (call.Store.Lock)
        {
            var record = FilesStore.Find(call.Store, userId, call.Arg("fid"));
            if (record == null || !FilesStore.IsLive(call.Store, userId, record))
            {
                return Fail("文件不存在", 20130827);
            }
            if (call.Form?.ContainsKey("file_name") == true || call.Context.Request.Query.ContainsKey("file_name"))
            {
                var name = call.Arg("file_name").Trim();
                if (name.Length == 0)
                {
                    return Fail("文件名不能为空");
                }
                record.Name = name;
            }
            else if (call.Form?.ContainsKey("file_desc") == true || call.Context.Request.Query.ContainsKey("file_desc"))
            {
                record.Desc = call.Arg("file_desc");
            }
            else
            {
                return Fail("没有要修改的内容");
            }
            record.Modified = Routes.Now();
        }
        call.Store.Save();
        return new { state = true, error = "", errno = 0 };
    }

    /// <summary>Applies an operation to every fid[i]; the answer fails when one of them fails.</summary>
    private static object Batch(Call call, Func<string, bool> apply)
    {
        var ids = call.ListArg("fid");
        if (ids.Count == 0)
        {
            return Fail("请选择文件");
        }
        var failed = ids.Count(id => !apply(id));
        return failed == 0 ? new { state = true, error = "", errno = 0 } : Fail($"{failed} 个文件操作失败");
    }

    /// <summary>Sets a flag on every id of a comma-separated field.</summary>
    private static object Flag(Call call, string field, Action<FileRecord> set)
    {
        var userId = call.User!.UserId;
        var ids = call.ListArg(field);
        lock (call.Store.Lock)
        {
            var records = ids.Select(id => FilesStore.Find(call.Store, userId, id)).ToList();
            if (records.Count == 0 || records.Any(r => r == null || !FilesStore.IsLive(call.Store, userId, r)))
            {
                return Fail("文件不存在", 20130827);
            }
            records.ForEach(r => set(r!));
        }
        call.Store.Save();
        return new { state = true, error = "", errno = 0 };
    }

    private static FileRecord? OwnFile(Call call, string pickCode)
    {
        var found = FilesStore.FindByPickCode(call.Store, pickCode);
        return found is { } f && f.UserId == call.User!.UserId && !f.Record.IsFolder && FilesStore.IsLive(call.Store, f.UserId, f.Record)
            ? f.Record : null;
    }

    private static object Image(Call call)
    {
        var record = OwnFile(call, call.Arg("pick_code"));
        if (record == null || FilesStore.Category(record.Name) != "PIC")
        {
            return Fail("图片不存在");
        }
        OperationsStore.Record(call.Store, call.User!.UserId, record);
        var url = BlobBase(call) + record.PickCode;
        return new JsonObject
        {
            ["state"] = true,
            ["data"] = new JsonObject
            {
                ["url"] = url, ["origin_url"] = url, ["source_url"] = url, ["all_url"] = new JsonArray(url),
                ["file_name"] = record.Name, ["file_sha1"] = record.Sha1, ["pick_code"] = record.PickCode
            }
        };
    }

    private static object Preview(Call call)
    {
        var record = OwnFile(call, call.Arg("pickcode"));
        if (record == null)
        {
            return new { state = false, msg = "文件不存在" };
        }
        OperationsStore.Record(call.Store, call.User!.UserId, record);
        return new JsonObject
        {
            ["state"] = true,
            ["data"] = new JsonObject { ["url"] = BlobBase(call) + record.PickCode, ["token"] = record.Sha1[..8].ToLowerInvariant(), ["edit_flag"] = "0" }
        };
    }

    /// <summary>A file's bytes, by the pick code at the end of the path or in the pickcode field.</summary>
    private static async Task<object?> Blob(Call call)
    {
        var pickCode = call.Arg("pickcode");
        if (pickCode.Length == 0)
        {
            pickCode = (call.Context.Request.Path.Value ?? "").Split('/').Last();
        }
        var found = FilesStore.FindByPickCode(call.Store, pickCode);
        var bytes = found is { } f && FilesStore.IsLive(call.Store, f.UserId, f.Record) ? FilesStore.ReadBytes(f.Record) : null;
        if (bytes == null)
        {
            call.Context.Response.StatusCode = 404;
            return Fail("文件不存在");
        }
        call.Context.Response.ContentType = FilesStore.Category(found!.Value.Record.Name) switch
        {
            "PIC" => "image/" + (found.Value.Record.Extension == "jpg" ? "jpeg" : found.Value.Record.Extension),
            _ when found.Value.Record.Extension is "txt" or "md" or "csv" or "log" or "json" => "text/plain; charset=utf-8",
            _ when found.Value.Record.Extension == "pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
        await call.Context.Response.Body.WriteAsync(bytes);
        return null;
    }

    private static async Task<object?> PutFile(Call call)
    {
        var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
        var parts = call.Arg("path").Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (user == null || parts.Length == 0)
        {
            return new { state = false, error = "user and path are needed" };
        }
        var upload = call.Form?.Files["file"];
        byte[] bytes;
        if (upload != null)
        {
            using var memory = new MemoryStream();
            await upload.CopyToAsync(memory);
            bytes = memory.ToArray();
        }
        else
        {
            bytes = System.Text.Encoding.UTF8.GetBytes(call.Body);
        }
        var parentId = "0";
        lock (call.Store.Lock)
        {
            foreach (var folderName in parts[..^1])
            {
                parentId = (FilesStore.Children(call.Store, user.UserId, parentId).FirstOrDefault(r => r.IsFolder && r.Name == folderName)
                            ?? FilesStore.AddFolder(call.Store, user.UserId, parentId, folderName)).Id;
            }
        }
        var file = FilesStore.AddFile(call.Store, user.UserId, parentId, parts[^1], bytes);
        return new { state = true, file_id = file.Id, cid = parentId, pick_code = file.PickCode, sha1 = file.Sha1, size = file.Size };
    }
}
