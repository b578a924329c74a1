// Stand-in cloud server: its state, kept in memory and saved to the data folder after each change.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CloudServer;

public sealed class UserRecord
{
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Mobile { get; set; } = "";
    public bool TwoStep { get; set; }
    /// <summary>Membership is billing: the stand-in keeps every user a non-member unless a test sets it.</summary>
    public int VipLevel { get; set; }
}

public sealed class SessionRecord
{
    public string Seid { get; set; } = "";
    public string UserId { get; set; } = "";
    public DateTime Created { get; set; }
}

/// <summary>
/// Everything the stand-in keeps. Each group of endpoints adds its own members in a partial part
/// of this class, in its own file.
/// </summary>
public sealed partial class StoreData
{
    public Dictionary<string, UserRecord> Users { get; set; } = new();
    public Dictionary<string, SessionRecord> Sessions { get; set; } = new();
    public long NextId { get; set; } = 1000;
}

public sealed class Store
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _path;

    public StoreData Data { get; }

    /// <summary>Serialises every read-modify-write of the state.</summary>
    public object Lock { get; } = new();

    public Store(string dataDirectory, IEnumerable<UserRecord> accounts)
    {
        _path = Path.Combine(dataDirectory, "state.json");
        Data = File.Exists(_path)
            ? JsonSerializer.Deserialize<StoreData>(File.ReadAllText(_path), Options) ?? new StoreData()
            : new StoreData();
        foreach (var account in accounts)
        {
            if (!Data.Users.TryGetValue(account.UserId, out var user))
            {
                Data.Users[account.UserId] = account;
            }
            else
            {
                // The settings name the accounts; what the users changed themselves stays.
                user.UserName = account.UserName;
                user.Password = account.Password;
                user.Mobile = account.Mobile;
                user.TwoStep = account.TwoStep;
            }
        }
        Save();
    }

    public string NewId()
    {
        lock (Lock)
        {
            return (++Data.NextId).ToString();
        }
    }

    /// <summary>Starts a session for the user; its SEID is what the session cookie carries.</summary>
    public SessionRecord CreateSession(string userId)
    {
        var session = new SessionRecord { Seid = Guid.NewGuid().ToString("N"), UserId = userId, Created = DateTime.UtcNow };
        lock (Lock)
        {
            Data.Sessions[session.Seid] = session;
        }
        Save();
        return session;
    }

    /// <summary>The four cookie fields the client keeps; UID starts with the user id.</summary>
    public static (string Uid, string Cid, string Seid, string Kid) CookieFields(SessionRecord session) =>
        ($"{session.UserId}_A1_{new DateTimeOffset(session.Created).ToUnixTimeSeconds()}",
         session.Seid.Substring(0, 16), session.Seid, session.Seid.Substring(16));

    public static string CookieHeader(SessionRecord session)
    {
        var (uid, cid, seid, kid) = CookieFields(session);
        return $"UID={uid}; CID={cid}; SEID={seid}; KID={kid}";
    }

    public void Save()
    {
        lock (Lock)
        {
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Data, Options));
            File.Move(temp, _path, true);
        }
    }
}
