// Stand-in cloud server: the password vault (site "password"), the certificates (site
// "credentials") and the security key (the check on site "my", the key check on "passportapi"),
// answered from CredentialsStore.
// Stand-in only: /standin/security_key?user=NAME&key=123456&columns=note,credentials sets a user's
// key and the modules it guards (no key or no columns: nothing is guarded);
// /standin/vault_add?user=NAME[&starred=1] adds a vault item (the client cannot make one).
using System.Security.Cryptography;
using System.Text;

namespace CloudServer;

public static class CredentialsRoutes
{
    private const string Vault = "/api/1.0/ios/1.0/vault";
    private const string Cards = "/api/1.0/ios/1.0/credentials";

    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("password", Vault + "/list_items", VaultList);
        router.Map("password", Vault + "/get_item", call => WithVaultItem(call, call.Arg("item_id", call.Arg("id")), (_, item) => new { state = true, code = 0, message = "", data = VaultItem(item) }));
        router.Map("password", Vault + "/delete_item", call => WithVaultItem(call, call.Arg("id"), (items, item) => items.Remove(item)));
        router.Map("password", Vault + "/update_metadata", call => WithVaultItem(call, call.Arg("id"), (_, item) => item.Starred = call.Arg("starred") is "true" or "1"));

        router.Map("credentials", Cards + "/ls", CardList);
        router.Map("credentials", Cards + "/get_info", call => WithCard(call, (_, card) => new { state = true, code = 0, message = "", data = Card(card) }));
        router.Map("credentials", Cards + "/add", AddCard);
        router.Map("credentials", Cards + "/edit", call => WithCard(call, (_, card) =>
        {
            card.CardName = call.Arg("card_name");
            card.ShowName = call.Arg("show_name");
            card.Number = call.Arg("number");
            card.Remarks = call.Arg("remarks");
            return true;
        }));
        router.Map("credentials", Cards + "/delete", call => WithCard(call, (cards, card) => cards.Remove(card)));

        router.Map("my", "/proapi/3.0/index.php", CheckSecretToken);
        foreach (var client in new[] { "os_windows", "os_mac", "os_linux" })
        {
            router.Map("passportapi", $"/app/1.0/{client}/1.0/user/security_key_check", SecurityKeyCheck);
        }

        router.Map("local", "/standin/security_key", SetSecurityKey, needsSession: false);
        router.Map("local", "/standin/vault_add", AddVaultItem, needsSession: false);
    }

    private static object Fail(string message, int errno = 990002) => new { state = false, code = errno, errno, message, error = message, data = Array.Empty<int>() };

    private static object Done(object? data = null) => new { state = true, code = 0, message = "", data };

    private static object VaultItem(VaultItemRecord item) => new
    {
        id = item.Id, created_at = item.Created, updated_at = item.Updated, starred = item.Starred ? 1 : 0, type = 1, is_deleted = 0
    };

    private static object VaultList(Call call)
    {
        int page = Math.Max(1, call.IntArg("page", 1)), limit = Math.Max(1, call.IntArg("limit", 100));
        lock (call.Store.Lock)
        {
            var items = NotesStore.Of(call.Store.Data.VaultItems, call.User!.UserId)
                .Where(i => call.Arg("starred") is not ("0" or "1") || i.Starred == (call.Arg("starred") == "1"))
                .OrderByDescending(i => i.Updated).ThenByDescending(i => i.Id).ToList();
            return Done(new { items = items.Skip((page - 1) * limit).Take(limit).Select(VaultItem), total = items.Count });
        }
    }

    /// <summary>Runs a read (result is the answer) or a change (saved, answers done) on one vault item.</summary>
    private static object WithVaultItem(Call call, string id, Func<List<VaultItemRecord>, VaultItemRecord, object> action)
    {
        object result;
        lock (call.Store.Lock)
        {
            var items = NotesStore.Of(call.Store.Data.VaultItems, call.User!.UserId);
            var item = items.FirstOrDefault(i => i.Id == id);
            if (item == null)
            {
                return Fail("密码项不存在");
            }
            result = action(items, item);
        }
        if (result is bool)
        {
            call.Store.Save();
            return Done();
        }
        return result;
    }

    private static object AddVaultItem(Call call)
    {
        var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
        if (user == null)
        {
            return new { state = false, id = "" };
        }
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Vault ids are long numbers.
        var item = new VaultItemRecord { Id = (10000000 + long.Parse(call.Store.NewId())).ToString(), Created = now, Updated = now, Starred = call.Arg("starred") == "1" };
        lock (call.Store.Lock)
        {
            NotesStore.Of(call.Store.Data.VaultItems, user.UserId).Add(item);
        }
        call.Store.Save();
        return new { state = true, id = item.Id };
    }

    private static object Card(CertificateRecord card) => new
    {
        id = card.Id, type = card.Type, type_name = CredentialsStore.TypeName(card.Type), card_name = card.CardName,
        show_name = card.ShowName, number = card.Number, remarks = card.Remarks, fields = card.Fields, use_count = 0, sort = 0
    };

    private static object CardList(Call call)
    {
        lock (call.Store.Lock)
        {
            var cards = NotesStore.Of(call.Store.Data.Certificates, call.User!.UserId).OrderByDescending(c => c.Id).ToList();
            return Done(new { type_list = Array.Empty<int>(), theme_list = Array.Empty<int>(), list_num = cards.Count, info_list = cards.Select(Card) });
        }
    }

    private static object AddCard(Call call)
    {
        var card = new CertificateRecord { Id = int.Parse(call.Store.NewId()), Type = call.IntArg("type", 0), Fields = call.Arg("fields", "[]") };
        card.CardName = CredentialsStore.TypeName(card.Type);
        lock (call.Store.Lock)
        {
            NotesStore.Of(call.Store.Data.Certificates, call.User!.UserId).Add(card);
        }
        call.Store.Save();
        return Done(new { info = Card(card) });
    }

    private static object WithCard(Call call, Func<List<CertificateRecord>, CertificateRecord, object> action)
    {
        object result;
        lock (call.Store.Lock)
        {
            var cards = NotesStore.Of(call.Store.Data.Certificates, call.User!.UserId);
            var card = cards.FirstOrDefault(c => c.Id.ToString() == call.Arg("id"));
            if (card == null)
            {
                return Fail("证照不存在");
            }
            result = action(cards, card);
        }
        if (result is bool)
        {
            call.Store.Save();
            return Done();
        }
        return result;
    }

    /// <summary>
    /// method=check_secret_token: en says whether the key guards the column, needpasswd whether the
    /// token the client sent is missing or expired.
    /// </summary>
    private static object CheckSecretToken(Call call)
    {
        if (call.Arg("method") != "check_secret_token")
        {
            Console.WriteLine($"[stand-in] no handler: my index.php method={call.Arg("method")}");
            return Fail("unknown method");
        }
        lock (call.Store.Lock)
        {
            var key = CredentialsStore.SecurityKey(call.Store, call.User!.UserId);
            var guarded = key.Key.Length > 0 && key.Columns.Contains(call.Arg("column"));
            var valid = key.Tokens.TryGetValue(call.Arg("token"), out var expires) && expires > DateTime.UtcNow;
            return new { state = true, en = guarded ? 1 : 0, needpasswd = guarded && !valid ? 1 : 0 };
        }
    }

    /// <summary>passwd is the MD5 (lowercase hex) of the six digits; a match hands out a 15-minute token.</summary>
    private static object SecurityKeyCheck(Call call)
    {
        string token;
        lock (call.Store.Lock)
        {
            var key = CredentialsStore.SecurityKey(call.Store, call.User!.UserId);
            if (key.Key.Length == 0)
            {
                return Fail("未设置安全密钥", 40101);
            }
            var md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(key.Key))).ToLowerInvariant();
            if (!string.Equals(call.Arg("passwd"), md5, StringComparison.OrdinalIgnoreCase))
            {
                return Fail("安全密钥错误", 40102);
            }
            token = Guid.NewGuid().ToString("N");
            key.Tokens[token] = DateTime.UtcNow.AddMinutes(15);
        }
        call.Store.Save();
        return Done(new { token });
    }

    private static object SetSecurityKey(Call call)
    {
        var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
        if (user == null)
        {
            return new { state = false };
        }
        lock (call.Store.Lock)
        {
            var key = CredentialsStore.SecurityKey(call.Store, user.UserId);
            key.Key = call.Arg("key");
            key.Columns = call.ListArg("columns");
            key.Tokens.Clear();
        }
        call.Store.Save();
        return new { state = true };
    }
}
