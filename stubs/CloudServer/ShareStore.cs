// Stand-in cloud server: the shares (share links) that ShareRoutes answers from.
//
// A share names top-level records of its owner's tree by id; its code starts with "sw" (what the
// client's link parser looks for) and its receive code is four letters or digits. Its expiry is in
// unix seconds, -1 for a long-term link; a share with auto renewal moves its expiry on by its
// duration whenever it is read after expiring. Cancelling keeps the share (state 0) so that it can
// be shared again. Every user who opens a share with the right code is kept as an access user.
// Receiving copies the shared records into the receiver's tree (the same blobs, new records) and
// keeps a receive record: the receive list (/share/rlist, which /share/rclear hides) and the
// recent-receive history (/history/receive_list) come from those records.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudServer;

public sealed class ShareRecord
{
    public string Code { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public List<string> FileIds { get; set; } = new();
    public string ReceiveCode { get; set; } = "";
    /// <summary>Days; -1 for a long-term link.</summary>
    public int Duration { get; set; } = 7;
    /// <summary>Unix seconds; -1 never expires.</summary>
    public long ExpireTime { get; set; }
    public bool AutoRenewal { get; set; }
    public bool SkipLogin { get; set; }
    public List<string> AccessUserIds { get; set; } = new();
    /// <summary>1 normal, 0 cancelled.</summary>
    public int State { get; set; } = 1;
    public long Created { get; set; }
    public int ReceiveCount { get; set; }
    /// <summary>0 for no limit.</summary>
    public int ReceiveUserLimit { get; set; }
    public Dictionary<string, long> Visitors { get; set; } = new();
}

public sealed class ReceiveRecord
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string ShareCode { get; set; } = "";
    public string Title { get; set; } = "";
    public string FromUserId { get; set; } = "";
    public long Time { get; set; }
    /// <summary>The top-level copies made in the receiver's tree.</summary>
    public List<string> FileIds { get; set; } = new();
    /// <summary>Hidden from the receive list by /share/rclear (the history keeps it).</summary>
    public bool Cleared { get; set; }
}

public sealed partial class StoreData
{
    public List<ShareRecord> Shares { get; set; } = new();
    public List<ReceiveRecord> ShareReceives { get; set; } = new();
}

public static class ShareStore
{
    public static readonly int[] Durations = { 1, 3, 7, 15, 30, -1 };

    public static string NewCode(string prefix, int length, string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789") =>
        prefix + new string(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());

    public static bool IsReceiveCode(string code) => code.Length == 4 && code.All(char.IsAsciiLetterOrDigit);

    public static long ExpiryFrom(long start, int days) => days < 0 ? -1 : start + days * 86400L;

    /// <summary>The share with that code (any owner), its expiry moved on first when it renews itself.</summary>
    public static ShareRecord? Find(Store store, string code)
    {
        lock (store.Lock)
        {
            var share = store.Data.Shares.FirstOrDefault(s => s.Code == code);
            while (share is { AutoRenewal: true, State: 1, Duration: > 0 } && share.ExpireTime >= 0 && share.ExpireTime < Routes.Now())
            {
                share.ExpireTime += share.Duration * 86400L;
            }
            return share;
        }
    }

    public static bool IsExpired(ShareRecord share) => share.ExpireTime >= 0 && share.ExpireTime < Routes.Now();

    /// <summary>The owner's live records the share still names.</summary>
    public static List<FileRecord> Records(Store store, ShareRecord share)
    {
        lock (store.Lock)
        {
            return share.FileIds.Select(id => FilesStore.Find(store, share.OwnerId, id))
                .Where(r => r != null && FilesStore.IsLive(store, share.OwnerId, r)).Select(r => r!).ToList();
        }
    }

    public static string Title(List<FileRecord> records) =>
        records.Count switch { 0 => "", 1 => records[0].Name, _ => $"{records[0].Name}等{records.Count}个文件" };

    public static long Size(Store store, string userId, IEnumerable<FileRecord> records) =>
        records.Sum(r => r.IsFolder ? FilesStore.Descendants(store, userId, r.Id).Sum(d => d.Size) : r.Size);

    public static string UserName(Store store, string userId) => store.Data.Users.GetValueOrDefault(userId)?.UserName ?? userId;

    /// <summary>The address a share is reached at: the main site of the host the request came to.</summary>
    public static string Url(Call call, string code) =>
        $"https://{string.Join('.', call.Context.Request.Host.Host.Split('.').Skip(1))}/s/{code}";

    /// <summary>The item the share list, the snapshot and a re-share answer with.</summary>
    public static JsonObject Item(Call call, ShareRecord share)
    {
        var records = Records(call.Store, share);
        return new JsonObject
        {
            ["share_code"] = share.Code,
            ["share_url"] = Url(call, share.Code),
            ["receive_code"] = share.ReceiveCode,
            ["share_title"] = Title(records),
            ["file_size"] = Size(call.Store, share.OwnerId, records),
            ["file_category"] = records.Count > 1 ? 2 : records.Count == 1 && records[0].IsFolder ? 0 : 1,
            ["share_state"] = share.State,
            ["create_time"] = share.Created,
            ["receive_count"] = share.ReceiveCount,
            ["receive_user_limit"] = share.ReceiveUserLimit.ToString(),
            ["auto_renewal"] = share.AutoRenewal ? 1 : 0,
            ["share_duration"] = share.Duration.ToString(),
            ["share_ex_time"] = share.ExpireTime,
            ["skip_login_state"] = share.SkipLogin ? "1" : "0",
            ["skip_login_down_flow"] = share.SkipLogin ? "0B" : "",
            ["access_user_ids"] = string.Join(",", share.AccessUserIds)
        };
    }

    /// <summary>
    /// The file item of a share or a family share: a folder's fid is its id with "d" after it (the
    /// client tells folders by that), its cid its own id; a file's cid is its folder.
    /// </summary>
    public static JsonObject FileItem(Call call, FileRecord record)
    {
        var item = FilesStore.ListItem(record, $"https://{call.Context.Request.Host}/files/blob/");
        if (record.IsFolder)
        {
            item["fid"] = record.Id + "d";
        }
        return item;
    }

    /// <summary>An id as such a list gives it back: a folder's fid drops its "d".</summary>
    public static string PlainId(string id) => id.EndsWith('d') ? id[..^1] : id;

    /// <summary>
    /// Copies a record of one user's tree, with everything below it, into another user's folder:
    /// new records for the same blobs. Counts the files and folders made.
    /// </summary>
    public static FileRecord CopyAcross(Store store, string fromUserId, FileRecord source, string toUserId, string parentId, ref int files, ref int folders)
    {
        if (!source.IsFolder)
        {
            files++;
            return FilesStore.AddFile(store, toUserId, parentId, source.Name, source.Sha1, source.Size);
        }
        folders++;
        var copy = FilesStore.AddFolder(store, toUserId, parentId, source.Name);
        foreach (var child in FilesStore.Children(store, fromUserId, source.Id))
        {
            CopyAcross(store, fromUserId, child, toUserId, copy.Id, ref files, ref folders);
        }
        return copy;
    }
}
