// Stand-in cloud server: the per-user file tree that the file endpoints answer from.
//
// StoreData.FileTrees[userId] holds one flat list of FileRecord per user: folders and files, each
// with its parent's id; the root folder is "0" and has no record. A file's bytes are kept once per
// content in <data folder>/blobs/<sha1>. Deleting marks a record (Deleted, DeletedTime and
// OriginalParentId for the recycle bin) and leaves it where it was, so everything under a deleted
// folder stays with it. Helpers for other route files; each takes the store lock itself, and the
// ones that change the tree save the state:
//   Find(store, userId, id)               the record with that id, deleted or not, or null
//   FindByPickCode(store, pickCode)       any user's record with that pick code, with its user id
//   Children(store, userId, folderId)     the live records directly in a folder
//   IsLive(store, userId, record)         not deleted and no deleted folder above it
//   Descendants(store, userId, folderId)  the live records anywhere below a folder ("0": all)
//   PathOf(store, userId, record)         the folders from the root down to the record's parent
//   AddFolder(store, userId, parentId, name)
//   AddFile(store, userId, parentId, name, bytes)       keeps the bytes as a blob
//   AddFile(store, userId, parentId, name, sha1, size)  a record for a blob that is already kept
//   Move(store, userId, id, parentId)     false when the target is the record itself or below it
//   Copy(store, userId, id, parentId)     a deep copy; returns the new top record
//   MarkDeleted(store, userId, id)        moves a record into the recycle bin
//   BlobPath(sha1), ReadBytes(record)     where a blob is kept, a file's bytes (null if none)
//   Category(name), TypeNumber(name)      the type code of the space summary (PIC, DOC, ...) and the
//                                         number the file list's type filter uses
//   ListItem(record, blobBase)            the JSON item the file list and the search answer with
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudServer;

public sealed partial class FileRecord
{
    public string Id { get; set; } = "";
    public string ParentId { get; set; } = "0";
    public string Name { get; set; } = "";
    public bool IsFolder { get; set; }
    public long Size { get; set; }
    public string Sha1 { get; set; } = "";
    public string PickCode { get; set; } = "";
    /// <summary>Unix seconds.</summary>
    public long Created { get; set; }
    public long Modified { get; set; }
    public bool Star { get; set; }
    public bool Top { get; set; }
    public int Score { get; set; }
    /// <summary>The remarks (the service's "desc").</summary>
    public string Desc { get; set; } = "";
    public bool Hidden { get; set; }
    public bool Deleted { get; set; }
    public long DeletedTime { get; set; }
    public string OriginalParentId { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public string Extension => IsFolder ? "" : Path.GetExtension(Name).TrimStart('.').ToLowerInvariant();
}

public sealed partial class StoreData
{
    public Dictionary<string, List<FileRecord>> FileTrees { get; set; } = new();
}

public static class FilesStore
{
    /// <summary>What every account may store: the stand-in keeps all users non-members.</summary>
    public const long SpaceTotal = 15L * 1024 * 1024 * 1024;

    /// <summary>The data folder; set when the routes are mapped.</summary>
    public static string DataDirectory { get; set; } = "data";

    public static string BlobPath(string sha1) => Path.Combine(DataDirectory, "blobs", sha1);

    public static byte[]? ReadBytes(FileRecord record) =>
        !record.IsFolder && File.Exists(BlobPath(record.Sha1)) ? File.ReadAllBytes(BlobPath(record.Sha1)) : null;

    public static List<FileRecord> Tree(Store store, string userId)
    {
        lock (store.Lock)
        {
            if (!store.Data.FileTrees.TryGetValue(userId, out var tree))
            {
                store.Data.FileTrees[userId] = tree = new List<FileRecord>();
            }
            return tree;
        }
    }

    public static FileRecord? Find(Store store, string userId, string id)
    {
        lock (store.Lock)
        {
            return Tree(store, userId).FirstOrDefault(r => r.Id == id);
        }
    }

    public static (string UserId, FileRecord Record)? FindByPickCode(Store store, string pickCode)
    {
        lock (store.Lock)
        {
            foreach (var (userId, tree) in store.Data.FileTrees)
            {
                var record = tree.FirstOrDefault(r => r.PickCode == pickCode);
                if (record != null)
                {
                    return (userId, record);
                }
            }
            return null;
        }
    }

    public static bool IsLive(Store store, string userId, FileRecord record)
    {
        lock (store.Lock)
        {
            var seen = new HashSet<string>();
            for (FileRecord? r = record; r != null; r = r.ParentId == "0" ? null : Find(store, userId, r.ParentId))
            {
                if (r.Deleted || !seen.Add(r.Id))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public static List<FileRecord> Children(Store store, string userId, string folderId)
    {
        lock (store.Lock)
        {
            return Tree(store, userId).Where(r => r.ParentId == folderId && !r.Deleted).ToList();
        }
    }

    public static List<FileRecord> Descendants(Store store, string userId, string folderId)
    {
        lock (store.Lock)
        {
            var result = new List<FileRecord>();
            var pending = new Queue<string>(new[] { folderId });
            while (pending.Count > 0)
            {
                foreach (var child in Children(store, userId, pending.Dequeue()))
                {
                    result.Add(child);
                    if (child.IsFolder)
                    {
                        pending.Enqueue(child.Id);
                    }
                }
            }
            return result;
        }
    }

    public static List<FileRecord> PathOf(Store store, string userId, FileRecord record)
    {
        lock (store.Lock)
        {
            var path = new List<FileRecord>();
            for (var parent = Find(store, userId, record.ParentId); parent != null && path.Count < 100; parent = Find(store, userId, parent.ParentId))
            {
                path.Insert(0, parent);
            }
            return path;
        }
    }

    public static FileRecord AddFolder(Store store, string userId, string parentId, string name) =>
        Add(store, userId, new FileRecord { ParentId = parentId, Name = name, IsFolder = true });

    public static FileRecord AddFile(Store store, string userId, string parentId, string name, byte[] bytes)
    {
        var sha1 = Convert.ToHexString(SHA1.HashData(bytes));
        Directory.CreateDirectory(Path.GetDirectoryName(BlobPath(sha1))!);
        if (!File.Exists(BlobPath(sha1)))
        {
            File.WriteAllBytes(BlobPath(sha1), bytes);
        }
        return AddFile(store, userId, parentId, name, sha1, bytes.LongLength);
    }

    public static FileRecord AddFile(Store store, string userId, string parentId, string name, string sha1, long size) =>
        Add(store, userId, new FileRecord { ParentId = parentId, Name = name, Sha1 = sha1.ToUpperInvariant(), Size = size });

    private static FileRecord Add(Store store, string userId, FileRecord record)
    {
        record.Id = store.NewId();
        record.PickCode = NewPickCode();
        record.Created = record.Modified = Routes.Now();
        lock (store.Lock)
        {
            Tree(store, userId).Add(record);
        }
        store.Save();
        return record;
    }

    public static bool Move(Store store, string userId, string id, string parentId)
    {
        lock (store.Lock)
        {
            var record = Find(store, userId, id);
            if (record == null || (parentId != "0" && Find(store, userId, parentId) is not { IsFolder: true })
                || parentId == id || Descendants(store, userId, id).Any(d => d.Id == parentId))
            {
                return false;
            }
            record.ParentId = parentId;
            record.Modified = Routes.Now();
        }
        store.Save();
        return true;
    }

    public static FileRecord? Copy(Store store, string userId, string id, string parentId)
    {
        FileRecord? top;
        lock (store.Lock)
        {
            var record = Find(store, userId, id);
            if (record == null || (parentId != "0" && Find(store, userId, parentId) is not { IsFolder: true })
                || (record.IsFolder && (parentId == id || Descendants(store, userId, id).Any(d => d.Id == parentId))))
            {
                return null;
            }
            top = CopyInto(store, userId, record, parentId);
        }
        store.Save();
        return top;
    }

    private static FileRecord CopyInto(Store store, string userId, FileRecord source, string parentId)
    {
        var copy = new FileRecord
        {
            Id = store.NewId(), ParentId = parentId, Name = source.Name, IsFolder = source.IsFolder, Size = source.Size,
            Sha1 = source.Sha1, PickCode = NewPickCode(), Created = Routes.Now(), Modified = Routes.Now(), Desc = source.Desc
        };
        Tree(store, userId).Add(copy);
        foreach (var child in source.IsFolder ? Children(store, userId, source.Id) : new List<FileRecord>())
        {
            CopyInto(store, userId, child, copy.Id);
        }
        return copy;
    }

    public static bool MarkDeleted(Store store, string userId, string id)
    {
        lock (store.Lock)
        {
            var record = Find(store, userId, id);
            if (record == null || record.Deleted)
            {
                return false;
            }
            record.Deleted = true;
            record.DeletedTime = Routes.Now();
            record.OriginalParentId = record.ParentId;
        }
        store.Save();
        return true;
    }

    public static string Category(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant() switch
    {
        "jpg" or "jpeg" or "png" or "gif" or "bmp" or "webp" or "svg" or "heic" or "tif" or "tiff" => "PIC",
        "doc" or "docx" or "xls" or "xlsx" or "ppt" or "pptx" or "pdf" or "txt" or "md" or "csv" or "wps" or "rtf" => "DOC",
        "mp3" or "wav" or "flac" or "aac" or "m4a" or "ogg" or "wma" or "ape" => "MUS",
        "mp4" or "mkv" or "avi" or "mov" or "wmv" or "flv" or "webm" or "m4v" or "rmvb" or "ts" => "AVI",
        "zip" or "rar" or "7z" or "tar" or "gz" or "bz2" or "xz" or "iso" => "RAR",
        "exe" or "msi" or "apk" or "dmg" or "ipa" => "EXE",
        "epub" or "mobi" or "azw3" => "BOOK",
        _ => "OTHER"
    };

    /// <summary>The list filter's numbers: 1 document, 2 image, 3 audio, 4 video, 5 archive, 6 app, 7 book.</summary>
    public static int TypeNumber(string name) => Category(name) switch
    {
        "DOC" => 1, "PIC" => 2, "MUS" => 3, "AVI" => 4, "RAR" => 5, "EXE" => 6, "BOOK" => 7, _ => 0
    };

    public static string SizeText(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var unit = 0;
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return size.ToString("0.##", CultureInfo.InvariantCulture) + units[unit];
    }

    /// <summary>
    /// A folder carries cid (its own id) and no fid; a file carries fid and cid (its folder). Times
    /// are unix seconds; star and top are 0 or 1.
    /// </summary>
    public static JsonObject ListItem(FileRecord record, string blobBase)
    {
        var item = new JsonObject
        {
            ["n"] = record.Name,
            ["pid"] = record.ParentId,
            ["pc"] = record.PickCode,
            ["te"] = record.Created,
            ["tp"] = record.Modified,
            ["t"] = record.Modified,
            ["star"] = record.Star ? 1 : 0,
            ["m"] = record.Star ? 1 : 0,
            ["is_top"] = record.Top ? 1 : 0,
            ["hdf"] = record.Hidden ? 1 : 0,
            ["score"] = record.Score,
            ["fdesc"] = record.Desc
        };
        if (record.IsFolder)
        {
            item["cid"] = record.Id;
        }
        else
        {
            item["fid"] = record.Id;
            item["cid"] = record.ParentId;
            item["s"] = record.Size;
            item["sha"] = record.Sha1;
            item["ico"] = record.Extension;
            if (Category(record.Name) == "PIC")
            {
                item["u"] = blobBase + record.PickCode;
            }
        }
        return item;
    }

    private static string NewPickCode() => "pc" + Guid.NewGuid().ToString("N")[..16];
}
