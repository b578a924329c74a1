// Stand-in cloud server: each user's password-vault items and certificates, and the security key
// that guards the note and certificate modules (CredentialsRoutes answers from them). The vault
// keeps its items encrypted on the service, so the stand-in keeps only what the client reads of
// them: id, times and the star.
namespace CloudServer;

public sealed class VaultItemRecord
{
    public string Id { get; set; } = "";
    public string Created { get; set; } = "";
    public string Updated { get; set; } = "";
    public bool Starred { get; set; }
}

public sealed class CertificateRecord
{
    public int Id { get; set; }
    public int Type { get; set; }
    public string CardName { get; set; } = "";
    public string ShowName { get; set; } = "";
    public string Number { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string Fields { get; set; } = "[]";
}

public sealed class SecurityKeyRecord
{
    /// <summary>Six digits; empty when the user has none.</summary>
    public string Key { get; set; } = "";
    /// <summary>The modules the key guards ("note", "credentials").</summary>
    public List<string> Columns { get; set; } = new();
    /// <summary>Issued tokens and when each expires.</summary>
    public Dictionary<string, DateTime> Tokens { get; set; } = new();
}

public sealed partial class StoreData
{
    public Dictionary<string, List<VaultItemRecord>> VaultItems { get; set; } = new();
    public Dictionary<string, List<CertificateRecord>> Certificates { get; set; } = new();
    public Dictionary<string, SecurityKeyRecord> SecurityKeys { get; set; } = new();
}

public static class CredentialsStore
{
    /// <summary>The certificate types the client offers, by type number.</summary>
    public static string TypeName(int type) => type switch
    {
        1 => "身份证", 2 => "驾驶证", 3 => "行驶证", 4 => "社保卡", 5 => "港澳通行证", 6 => "护照", 7 => "学历证", 8 => "户口本", _ => "其他"
    };

    /// <summary>Call under the store lock.</summary>
    public static SecurityKeyRecord SecurityKey(Store store, string userId)
    {
        if (!store.Data.SecurityKeys.TryGetValue(userId, out var record))
        {
            store.Data.SecurityKeys[userId] = record = new SecurityKeyRecord();
        }
        return record;
    }
}
