// Stand-in cloud server: what the social endpoints answer from — friendships, friend requests,
// chat messages between the accounts, and the SMS codes sent for binding a phone.
//
// A friendship is kept as two FriendLink records, one per side, each with that side's own note
// name. A friend request stays pending until the user asked sends a request back, which accepts
// it: both links are made and the request's status becomes accepted (0 pending, 1 accepted,
// 2 rejected, as the client's FriendRequestStatus reads them). A chat message keeps the message
// body exactly as the client sent it (a JSON text: {"b": text}, {"file": [...]}, {"image": [...]}),
// so a file reference stays as the request gave it.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudServer;

public sealed class FriendLink
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string FriendId { get; set; } = "";
    public string NoteName { get; set; } = "";
    public long Created { get; set; }
    public long Updated { get; set; }
}

public sealed class FriendRequestRecord
{
    public string Id { get; set; } = "";
    public string FromId { get; set; } = "";
    public string ToId { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>The note name the sender gives the friend once accepted.</summary>
    public string NoteName { get; set; } = "";
    public int Status { get; set; }
    public long Created { get; set; }
}

public sealed class ChatRecord
{
    public string Mid { get; set; } = "";
    public string FromId { get; set; } = "";
    public string ToId { get; set; } = "";
    public string Body { get; set; } = "";
    public long SendTime { get; set; }
    public bool Read { get; set; }
}

public sealed partial class StoreData
{
    public List<FriendLink> FriendLinks { get; set; } = new();
    public List<FriendRequestRecord> FriendRequests { get; set; } = new();
    public List<ChatRecord> ChatMessages { get; set; } = new();
    /// <summary>The last SMS code sent, by "phone|template".</summary>
    public Dictionary<string, string> SentSmsCodes { get; set; } = new();
    /// <summary>Bind tokens a login hands out when a phone must be bound first: token → user id.</summary>
    public Dictionary<string, string> BindTokens { get; set; } = new();
}

public static class SocialStore
{
    /// <summary>The chat session id of a login session (what the message host answers).</summary>
    public static string ChatSessionId(SessionRecord session) => "im" + session.Seid.Substring(0, 12);

    /// <summary>The link from a user to a friend, or null when they are not friends. Call under the lock.</summary>
    public static FriendLink? Link(Store store, string userId, string friendId) =>
        store.Data.FriendLinks.FirstOrDefault(l => l.UserId == userId && l.FriendId == friendId);

    /// <summary>A friend-list item as the client's friend parser reads it (ids as numbers).</summary>
    public static JsonObject FriendItem(FriendLink? link, UserRecord user) => new()
    {
        ["id"] = long.Parse(link?.Id ?? "0"),
        ["uid"] = long.Parse(link?.UserId ?? "0"),
        ["fid"] = user.UserId,
        ["friend_name"] = user.UserName,
        ["gid"] = "0",
        ["note_name"] = link?.NoteName ?? "",
        ["can_invite"] = 1,
        ["status"] = link == null ? 0 : 1,
        ["create_time"] = link?.Created ?? 0,
        ["update_time"] = link?.Updated ?? 0,
        ["face_l"] = "",
        ["face_m"] = "",
        ["face_s"] = "",
        ["is_vip"] = user.VipLevel > 0 ? 1 : 0
    };

    /// <summary>Makes both links of a friendship. Call under the lock.</summary>
    public static void Befriend(Store store, string userId, string friendId, string noteName)
    {
        foreach (var (a, b, note) in new[] { (userId, friendId, noteName), (friendId, userId, "") })
        {
            if (Link(store, a, b) == null)
            {
                store.Data.FriendLinks.Add(new FriendLink { Id = store.NewId(), UserId = a, FriendId = b, NoteName = note, Created = Routes.Now(), Updated = Routes.Now() });
            }
        }
    }

    /// <summary>Sends a six-digit code: kept for the check and printed on the stand-in console.</summary>
    public static string SendSmsCode(Store store, string phone, string template)
    {
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        lock (store.Lock)
        {
            store.Data.SentSmsCodes[$"{phone}|{template}"] = code;
        }
        store.Save();
        Console.WriteLine($"[stand-in] SMS code {code} to {phone} ({template})");
        return code;
    }

    /// <summary>True when the code is the last one sent for the phone and template; a matched code is used up.</summary>
    public static bool TakeSmsCode(Store store, string phone, string template, string code)
    {
        lock (store.Lock)
        {
            var key = $"{phone}|{template}";
            if (code.Length == 0 || store.Data.SentSmsCodes.GetValueOrDefault(key) != code)
            {
                return false;
            }
            store.Data.SentSmsCodes.Remove(key);
        }
        store.Save();
        return true;
    }
}
