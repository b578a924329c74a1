// Stand-in cloud server: the family shares that FamilyShareRoutes answers from.
//
// A family share is one folder of its owner's tree shared with members. The owner is its first
// member (role 1, every permission); others join by an invite code (role 2, every permission until
// the owner changes it). Permissions are the flags 1 preview, 2 upload, 4 download, 8 copy: listing
// the folder needs preview, copying to one's own files needs copy, downloading needs download
// (MayReach, for the download address). Every change is kept as an activity. Cancelling (owner
// only) ends the share for everyone.
using System.Text.Json.Nodes;

namespace CloudServer;

public sealed class FamilyMember
{
    public string UserId { get; set; } = "";
    /// <summary>1 the creator, 2 a member.</summary>
    public int Role { get; set; } = 2;
    public List<int> Privileges { get; set; } = new(FamilyShareStore.AllPrivileges);
    public long JoinTime { get; set; }
}

public sealed class FamilyActivity
{
    public string UserId { get; set; } = "";
    public int Type { get; set; }
    public string Detail { get; set; } = "";
    public long Time { get; set; }
}

public sealed class FamilyShareRecord
{
    public string Id { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string FolderId { get; set; } = "";
    public long Created { get; set; }
    /// <summary>1 shared, 0 cancelled.</summary>
    public int State { get; set; } = 1;
    public List<FamilyMember> Members { get; set; } = new();
    public List<FamilyActivity> Activities { get; set; } = new();
    /// <summary>Invite codes handed out, with the times each was used.</summary>
    public Dictionary<string, int> Invites { get; set; } = new();
}

public sealed partial class StoreData
{
    public List<FamilyShareRecord> FamilyShares { get; set; } = new();
}

public static class FamilyShareStore
{
    public const int Preview = 1, Upload = 2, Download = 4, CopyOut = 8;
    public static readonly int[] AllPrivileges = { Preview, Upload, Download, CopyOut };

    /// <summary>Activity types: 1 created, 2 joined, 3 invite made, 4 permission changed, 5 member removed, 6 files copied.</summary>
    public static void Log(FamilyShareRecord share, string userId, int type, string detail) =>
        share.Activities.Add(new FamilyActivity { UserId = userId, Type = type, Detail = detail, Time = Routes.Now() });

    /// <summary>A live family share the user is a member of (the owner is one).</summary>
    public static FamilyShareRecord? Find(Store store, string shareId, string userId)
    {
        lock (store.Lock)
        {
            return store.Data.FamilyShares.FirstOrDefault(s => s.Id == shareId && s.State == 1 && s.Members.Any(m => m.UserId == userId));
        }
    }

    public static bool May(FamilyShareRecord share, string userId, int privilege) =>
        share.Members.FirstOrDefault(m => m.UserId == userId) is { } member && (member.Role == 1 || member.Privileges.Contains(privilege));

    /// <summary>The share's folder, or a live folder or file below it, by id.</summary>
    public static FileRecord? Within(Store store, FamilyShareRecord share, string id)
    {
        lock (store.Lock)
        {
            if (id == share.FolderId)
            {
                return FilesStore.Find(store, share.OwnerId, id) is { } folder && FilesStore.IsLive(store, share.OwnerId, folder) ? folder : null;
            }
            return FilesStore.Descendants(store, share.OwnerId, share.FolderId).FirstOrDefault(r => r.Id == id);
        }
    }

    /// <summary>
    /// Whether a user may reach another user's record through a family share with that privilege
    /// (the download address asks this with Download).
    /// </summary>
    public static bool MayReach(Store store, string userId, string ownerId, FileRecord record, int privilege)
    {
        lock (store.Lock)
        {
            return store.Data.FamilyShares.Any(s => s.State == 1 && s.OwnerId == ownerId && May(s, userId, privilege) && Within(store, s, record.Id) != null);
        }
    }

    /// <summary>Shares a folder of the user's tree, or answers the live share that has it already.</summary>
    public static FamilyShareRecord Share(Store store, string userId, string folderId)
    {
        lock (store.Lock)
        {
            var share = store.Data.FamilyShares.FirstOrDefault(s => s.State == 1 && s.OwnerId == userId && s.FolderId == folderId);
            if (share == null)
            {
                share = new FamilyShareRecord { Id = store.NewId(), OwnerId = userId, FolderId = folderId, Created = Routes.Now() };
                share.Members.Add(new FamilyMember { UserId = userId, Role = 1, JoinTime = share.Created });
                Log(share, userId, 1, "创建了共享");
                store.Data.FamilyShares.Add(share);
            }
            store.Save();
            return share;
        }
    }

    /// <summary>Joins the share an invite code belongs to; null when no live share has it.</summary>
    public static FamilyShareRecord? Join(Store store, string userId, string code)
    {
        lock (store.Lock)
        {
            var share = store.Data.FamilyShares.FirstOrDefault(s => s.State == 1 && s.Invites.ContainsKey(code));
            if (share == null)
            {
                return null;
            }
            if (share.Members.All(m => m.UserId != userId))
            {
                share.Members.Add(new FamilyMember { UserId = userId, JoinTime = Routes.Now() });
                share.Invites[code]++;
                Log(share, userId, 2, "通过邀请加入了共享");
            }
            store.Save();
            return share;
        }
    }

    public static JsonObject Item(Store store, FamilyShareRecord share, string userId)
    {
        var folder = FilesStore.Find(store, share.OwnerId, share.FolderId);
        var files = FilesStore.Descendants(store, share.OwnerId, share.FolderId).Where(r => !r.IsFolder).ToList();
        return new JsonObject
        {
            ["share_id"] = share.Id,
            ["share_uid"] = share.OwnerId,
            ["share_fid"] = share.FolderId,
            ["share_state"] = share.State,
            ["share_user_name"] = ShareStore.UserName(store, share.OwnerId),
            ["join_time"] = share.Members.First(m => m.UserId == userId).JoinTime,
            ["file_name"] = folder?.Name ?? "",
            ["pick_code"] = folder?.PickCode ?? "",
            ["file_type"] = "folder",
            ["share_type"] = share.OwnerId == userId ? "mine" : "others",
            ["file_count"] = files.Count,
            ["total_size"] = files.Sum(r => r.Size)
        };
    }
}
