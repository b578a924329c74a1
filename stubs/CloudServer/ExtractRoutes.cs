// Stand-in cloud server: cloud decompression of zip files in the user's tree (webapi
// /files/push_extract: POST unpacks, GET answers the state; /files/extract_info lists a folder of
// the archive; /files/add_extract_file copies chosen entries into a folder of the tree). The zip is
// read from its blob with System.IO.Compression; other archive types answer "unsupported". Fields
// come as form fields or, from callers that post JSON, as members of a JSON body.
// Unzip status numbers are the client's ExtractStatus: 0 none, 1 done, 2 running, 3 needs the
// password, 4 failed, 5 unsupported.
// Stand-in only: /standin/archive-password?user=NAME&path=/a/b.zip&password=PW gives an archive a
// password (an empty one takes it away); see ExtractStore.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class ExtractRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("webapi", "/files/push_extract", call => call.Context.Request.Method == "GET" ? State(call) : Push(call));
        router.Map("webapi", "/files/extract_info", Info);
        router.Map("webapi", "/files/add_extract_file", AddToTree);
        router.Map("local", "/standin/archive-password", SetPassword, needsSession: false);
    }

    private static object Fail(string message) => new { state = false, errno = 990002, message, error = message };

    private static string Field(Call call, string name)
    {
        var value = call.Arg(name);
        return value.Length > 0 || !call.Body.StartsWith('{') ? value : JsonNode.Parse(call.Body)?[name]?.ToString() ?? "";
    }

    private static List<string> Fields(Call call, string name)
    {
        var values = new List<string>();
        for (var i = 0; Field(call, $"{name}[{i}]") is { Length: > 0 } value; i++)
        {
            values.Add(value);
        }
        return values;
    }

    private static FileRecord? Archive(Call call) =>
        FilesStore.FindByPickCode(call.Store, Field(call, "pick_code")) is { } f && f.UserId == call.User!.UserId && !f.Record.IsFolder
        && FilesStore.IsLive(call.Store, f.UserId, f.Record) ? f.Record : null;

    private static bool Extracted(Call call, FileRecord archive)
    {
        lock (call.Store.Lock)
        {
            return call.Store.Data.ExtractedArchives.Contains(archive.PickCode);
        }
    }

    private static ZipArchive? Open(FileRecord archive)
    {
        var bytes = archive.Extension == "zip" ? FilesStore.ReadBytes(archive) : null;
        try
        {
            return bytes == null ? null : new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Every folder and file path in the archive ("a/b.txt"); folders map to null.</summary>
    private static Dictionary<string, ZipArchiveEntry?> Entries(ZipArchive zip)
    {
        var all = new Dictionary<string, ZipArchiveEntry?>();
        foreach (var entry in zip.Entries)
        {
            var parts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 1; i <= parts.Length; i++)
            {
                var isFile = i == parts.Length && !entry.FullName.EndsWith('/');
                if (isFile)
                {
                    all[string.Join('/', parts)] = entry;
                }
                else
                {
                    all.TryAdd(string.Join('/', parts[..i]), null);
                }
            }
        }
        return all;
    }

    private static IEnumerable<KeyValuePair<string, ZipArchiveEntry?>> ChildrenOf(Dictionary<string, ZipArchiveEntry?> entries, string folder) =>
        entries.Where(e => e.Key[..Math.Max(0, e.Key.LastIndexOf('/'))] == folder)
            .OrderBy(e => e.Value != null).ThenBy(e => e.Key, StringComparer.Ordinal);

    private static string Join(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;

    private static object Status(int status) => new { state = true, message = "", data = new { unzip_status = status } };

    private static object Push(Call call)
    {
        var archive = Archive(call);
        if (archive == null)
        {
            return Fail("文件不存在");
        }
        if (archive.Extension != "zip")
        {
            return Status(5);
        }
        using (var zip = Open(archive))
        {
            if (zip == null)
            {
                return Status(4);
            }
        }
        lock (call.Store.Lock)
        {
            if (call.Store.Data.ArchivePasswords.TryGetValue(archive.PickCode, out var password) && !call.Store.Data.ExtractedArchives.Contains(archive.PickCode))
            {
                var secret = Field(call, "secret");
                if (secret.Length == 0)
                {
                    return Status(3);
                }
                if (secret != password)
                {
                    return Fail("解压密码错误");
                }
            }
            call.Store.Data.ExtractedArchives.Add(archive.PickCode);
        }
        call.Store.Save();
        return Status(1);
    }

    private static object State(Call call)
    {
        var archive = Archive(call);
        if (archive == null)
        {
            return Fail("文件不存在");
        }
        var done = Extracted(call, archive);
        return new { state = true, message = "", data = new { extract_status = new { unzip_status = done ? 1 : 0, progress = done ? 100 : 0 } } };
    }

    private static object Info(Call call)
    {
        var archive = Archive(call);
        if (archive == null || !Extracted(call, archive))
        {
            return Fail(archive == null ? "文件不存在" : "压缩包尚未解压");
        }
        using var zip = Open(archive);
        var entries = Entries(zip!);
        var folder = Field(call, "path").Trim('/');
        if (folder.Length > 0 && !(entries.TryGetValue(folder, out var f) && f == null))
        {
            return Fail("目录不存在");
        }
        var list = new JsonArray();
        foreach (var (path, entry) in ChildrenOf(entries, folder).Take(Math.Max(1, call.IntArg("page_count", 100))))
        {
            var name = path[(path.LastIndexOf('/') + 1)..];
            list.Add(new JsonObject
            {
                ["file_name"] = name, ["ico"] = entry == null ? "" : Path.GetExtension(name).TrimStart('.').ToLowerInvariant(),
                ["size"] = entry?.Length ?? 0, ["file_category"] = entry == null ? 0 : 1
            });
        }
        var paths = new JsonArray { new JsonObject { ["file_name"] = archive.Name } };
        foreach (var part in folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            paths.Add(new JsonObject { ["file_name"] = part });
        }
        return new JsonObject { ["state"] = true, ["message"] = "", ["data"] = new JsonObject { ["list"] = list, ["paths"] = paths } };
    }

    private static object AddToTree(Call call)
    {
        var userId = call.User!.UserId;
        var archive = Archive(call);
        if (archive == null || !Extracted(call, archive))
        {
            return Fail(archive == null ? "文件不存在" : "压缩包尚未解压");
        }
        var target = Field(call, "to_pid");
        target = target.Length == 0 ? "0" : target;
        if (target != "0" && !(FilesStore.Find(call.Store, userId, target) is { IsFolder: true } folderRecord && FilesStore.IsLive(call.Store, userId, folderRecord)))
        {
            return Fail("目标目录不存在");
        }
        using var zip = Open(archive);
        var entries = Entries(zip!);
        var folder = Field(call, "paths").Trim('/');
        var files = Fields(call, "extract_file");
        var dirs = Fields(call, "extract_dir");
        if (files.Count + dirs.Count == 0)
        {
            return Fail("请选择要解压的文件");
        }
        if (files.Any(n => !(entries.TryGetValue(Join(folder, n), out var e) && e != null))
            || dirs.Any(n => !(entries.TryGetValue(Join(folder, n), out var e) && e == null)))
        {
            return Fail("压缩包中没有该文件");
        }
        foreach (var name in files)
        {
            FilesStore.AddFile(call.Store, userId, target, name, Read(entries[Join(folder, name)]!));
        }
        foreach (var name in dirs)
        {
            CopyFolder(call, entries, Join(folder, name), FilesStore.AddFolder(call.Store, userId, target, name).Id);
        }
        return new { state = true, message = "", data = new { extract_id = call.Store.NewId() } };
    }

    private static void CopyFolder(Call call, Dictionary<string, ZipArchiveEntry?> entries, string folder, string targetId)
    {
        foreach (var (path, entry) in ChildrenOf(entries, folder).ToList())
        {
            var name = path[(path.LastIndexOf('/') + 1)..];
            if (entry == null)
            {
                CopyFolder(call, entries, path, FilesStore.AddFolder(call.Store, call.User!.UserId, targetId, name).Id);
            }
            else
            {
                FilesStore.AddFile(call.Store, call.User!.UserId, targetId, name, Read(entry));
            }
        }
    }

    private static byte[] Read(ZipArchiveEntry entry)
    {
        using var memory = new MemoryStream();
        using (var stream = entry.Open())
        {
            stream.CopyTo(memory);
        }
        return memory.ToArray();
    }

    private static object SetPassword(Call call)
    {
        var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
        FileRecord? record = null;
        var parentId = "0";
        foreach (var part in call.Arg("path").Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            record = user == null ? null : FilesStore.Children(call.Store, user.UserId, parentId).FirstOrDefault(r => r.Name == part);
            parentId = record?.Id ?? "";
        }
        if (record == null || record.IsFolder)
        {
            return new { state = false, error = "user and the path of a file are needed" };
        }
        lock (call.Store.Lock)
        {
            if (call.Arg("password").Length > 0)
            {
                call.Store.Data.ArchivePasswords[record.PickCode] = call.Arg("password");
            }
            else
            {
                call.Store.Data.ArchivePasswords.Remove(record.PickCode);
            }
            call.Store.Data.ExtractedArchives.Remove(record.PickCode);
        }
        call.Store.Save();
        return new { state = true, pick_code = record.PickCode };
    }
}
