// Stand-in cloud server: uploads, answered from UploadStore and the user's FilesStore tree.
//   proapi /ios/2.0/user/upload_key    the user's upload key ({state, userkey}), made once
//   uplb   /4.0/initupload.php         body and answer in the ec115 format (Ec115 below); checks the
//          userid against the session, sig (SHA-1 hex of userkey + SHA-1 hex(userid fileid target "0") +
//          "000000"), token (ec115_get_token of userid t filesize fileid, sign_key + sign_val, appversion)
//          and the target folder U_1_{cid}. Content the stand-in already keeps (a blob of that SHA-1 and
//          size) is filed at once (status 2), after a same-content check for a non-empty file: the
//          first answer is status 7 / statuscode 701 with sign_key and sign_check "start-end", the
//          second request must carry sign_val, the SHA-1 of those bytes. Other content goes to the
//          object storage (status 1: bucket, object, pickcode, callback); the object key is fixed by
//          user, SHA-1, folder and name, so an interrupted upload asks for the same object again.
//          Refusals: status 0 with statuscode 700 (parameters), 702 (token) or 10014 (userkey).
//   uplb   /3.0/upload_callback.php    the object storage's callback: files the stored object into the
//          folder (its bytes become the blob) and answers {state, data: {file_id, pick_code, ...}}
//   webapi /history/list?type=4        the upload history of live files, newest first ({data: {list, total}})
// Ec115 ports stubs/libec115/ec115.c (ec115, m115, the upload token) for the upload and download routes.
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace CloudServer;

public static class UploadRoutes
{
    private const long SignCheckLength = 128 * 1024;

    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("proapi", "/ios/2.0/user/upload_key", call => new { state = true, userkey = UserKey(call.Store, call.User!.UserId) });
        router.Map("uplb", "/4.0/initupload.php", InitUpload);
        router.Map("uplb", "/3.0/upload_callback.php", Callback, needsSession: false);
        router.Map("webapi", "/history/list", History);
    }

    private static string UserKey(Store store, string userId)
    {
        lock (store.Lock)
        {
            if (store.Data.UserUploadKeys.TryGetValue(userId, out var key))
            {
                return key;
            }
            store.Data.UserUploadKeys[userId] = key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        }
        store.Save();
        return store.Data.UserUploadKeys[userId];
    }

    private static string Sha1Hex(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    private static JsonObject Status(int status, int code, string message) =>
        new() { ["state"] = status is 1 or 2, ["status"] = status, ["statuscode"] = code, ["statusmsg"] = message };

    private static async Task<object?> InitUpload(Call call)
    {
        var request = await Ec115.ReadAsync(call);
        var answer = request == null
            ? Status(0, 700, "请求格式错误")
            : Init(call, HttpUtility.ParseQueryString(Encoding.UTF8.GetString(request.Value.Plain)));
        await call.Context.Response.Body.WriteAsync(Ec115.Encode(request?.Uid ?? 0, Encoding.UTF8.GetBytes(answer.ToJsonString())).Output);
        return null;
    }

    private static JsonObject Init(Call call, System.Collections.Specialized.NameValueCollection form)
    {
        string F(string name) => form[name] ?? "";
        var userId = call.User!.UserId;
        var target = F("target");
        var cid = target.StartsWith("U_1_", StringComparison.Ordinal) ? target[4..] : "";
        var sha1 = F("fileid").ToUpperInvariant();
        if (F("userid") != userId || !uint.TryParse(userId, out var uid) || !long.TryParse(F("filesize"), out var size) || size < 0
            || !long.TryParse(F("t"), out var t) || sha1.Length != 40 || F("filename").Length == 0
            || (cid != "0" && !(FilesStore.Find(call.Store, userId, cid) is { IsFolder: true } folder && FilesStore.IsLive(call.Store, userId, folder))))
        {
            return Status(0, 700, "参数错误");
        }
        if (F("sig") != Sha1Hex(UserKey(call.Store, userId) + Sha1Hex(userId + F("fileid") + target + "0") + "000000"))
        {
            return Status(0, 10014, "userkey 无效");
        }
        if (F("token") != Ec115.Token(uid, t, size, F("fileid"), F("sign_key") + F("sign_val"), F("appversion")))
        {
            return Status(0, 702, "token 校验失败");
        }
        var blob = FilesStore.BlobPath(sha1);
        if (File.Exists(blob) && new FileInfo(blob).Length == size)
        {
            if (size > 0 && SameContentCheck(call, form, userId, sha1, size) is { } refusal)
            {
                return refusal;
            }
            var record = FilesStore.AddFile(call.Store, userId, cid, F("filename"), sha1, size);
            AddHistory(call.Store, userId, record.Id);
            var quick = Status(2, 0, "");
            quick["pickcode"] = record.PickCode;
            quick["file_id"] = record.Id;
            return quick;
        }
        var objectKey = $"{userId}/{sha1}/{cid}-{Sha1Hex(F("filename"))[..12]}";
        PendingUpload pending;
        lock (call.Store.Lock)
        {
            if (!call.Store.Data.PendingUploads.TryGetValue(objectKey, out pending!) || pending.Size != size)
            {
                call.Store.Data.PendingUploads[objectKey] = pending = new PendingUpload
                {
                    UserId = userId, FolderId = cid, Name = F("filename"), Size = size, Sha1 = sha1, PickCode = "pc" + Guid.NewGuid().ToString("N")[..16]
                };
            }
        }
        call.Store.Save();
        var callback = new JsonObject
        {
            ["callbackUrl"] = $"https://{call.Context.Request.Host.Host}/3.0/upload_callback.php",
            ["callbackBody"] = "bucket=${bucket}&object=${object}&size=${size}&sha1=${sha1}&target=${x:target}&user_id=${x:task_uid}",
            ["callbackBodyType"] = "application/x-www-form-urlencoded"
        };
        var vars = new JsonObject { ["x:source"] = "0", ["x:behavior_type"] = "0", ["x:target"] = target, ["x:task_uid"] = userId };
        var answer = Status(1, 0, "");
        answer["bucket"] = ObjectStorageRoutes.Buckets[0];
        answer["object"] = objectKey;
        answer["pickcode"] = pending.PickCode;
        answer["callback"] = new JsonObject { ["callback"] = callback.ToJsonString(), ["callback_var"] = vars.ToJsonString() };
        return answer;
    }

    /// <summary>Null when the second request shows the asked bytes; else the answer to send (the check, or a refusal).</summary>
    private static JsonObject? SameContentCheck(Call call, System.Collections.Specialized.NameValueCollection form, string userId, string sha1, long size)
    {
        var signKey = form["sign_key"] ?? "";
        SignCheck? check;
        lock (call.Store.Lock)
        {
            if (signKey.Length == 0)
            {
                var start = Random.Shared.NextInt64(size);
                check = new SignCheck { UserId = userId, Sha1 = sha1, Start = start, End = Math.Min(size, start + SignCheckLength) - 1 };
                signKey = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
                call.Store.Data.SignChecks[signKey] = check;
            }
            else
            {
                call.Store.Data.SignChecks.Remove(signKey, out check);
                check = check?.UserId == userId && check.Sha1 == sha1 && form["sign_check"] == $"{check.Start}-{check.End}" ? check : null;
                var shown = form["sign_val"] ?? "";
                return check != null && shown.Equals(RangeSha1(FilesStore.BlobPath(sha1), check.Start, check.End), StringComparison.OrdinalIgnoreCase)
                    ? null : Status(0, 702, "文件校验失败");
            }
        }
        call.Store.Save();
        var answer = Status(7, 701, "需要二次验证");
        answer["sign_key"] = signKey;
        answer["sign_check"] = $"{check.Start}-{check.End}";
        return answer;
    }

    private static string RangeSha1(string path, long start, long end)
    {
        using var file = File.OpenRead(path);
        file.Position = start;
        var bytes = new byte[end - start + 1];
        file.ReadExactly(bytes);
        return Convert.ToHexString(SHA1.HashData(bytes));
    }

    private static void AddHistory(Store store, string userId, string fileId)
    {
        lock (store.Lock)
        {
            if (!store.Data.UploadHistory.TryGetValue(userId, out var list))
            {
                store.Data.UploadHistory[userId] = list = new List<UploadHistoryEntry>();
            }
            list.Add(new UploadHistoryEntry { FileId = fileId, Time = Routes.Now() });
        }
        store.Save();
    }

    private static object Callback(Call call)
    {
        var objectKey = call.Arg("object");
        PendingUpload? pending;
        lock (call.Store.Lock)
        {
            pending = call.Store.Data.PendingUploads.GetValueOrDefault(objectKey);
        }
        var path = ObjectStorageRoutes.ObjectPath(call.Arg("bucket"), objectKey);
        if (pending == null || call.Arg("size") != pending.Size.ToString() || !call.Arg("sha1").Equals(pending.Sha1, StringComparison.OrdinalIgnoreCase)
            || call.Arg("target") != "U_1_" + pending.FolderId || call.Arg("user_id") != pending.UserId || !File.Exists(path)
            || (pending.FolderId != "0" && !(FilesStore.Find(call.Store, pending.UserId, pending.FolderId) is { } folder && FilesStore.IsLive(call.Store, pending.UserId, folder))))
        {
            call.Context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            return new { state = false, code = 400, message = pending == null ? "上传会话不存在" : "上传校验失败" };
        }
        var blob = FilesStore.BlobPath(pending.Sha1);
        Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
        if (File.Exists(blob))
        {
            File.Delete(path);
        }
        else
        {
            File.Move(path, blob);
        }
        var record = FilesStore.AddFile(call.Store, pending.UserId, pending.FolderId, pending.Name, pending.Sha1, pending.Size);
        lock (call.Store.Lock)
        {
            record.PickCode = pending.PickCode;
            call.Store.Data.PendingUploads.Remove(objectKey);
        }
        AddHistory(call.Store, pending.UserId, record.Id);
        return new
        {
            state = true, code = 0, message = "",
            data = new { file_id = record.Id, pick_code = record.PickCode, file_name = record.Name, file_size = record.Size, sha1 = record.Sha1, cid = record.ParentId }
        };
    }

    private static object History(Call call)
    {
        var userId = call.User!.UserId;
        var list = new JsonArray();
        int total;
        lock (call.Store.Lock)
        {
            // Entries are kept in upload order; the newest comes first.
            var records = call.Arg("type") != "4" ? new List<(FileRecord, long)>() : Enumerable.Reverse(call.Store.Data.UploadHistory.GetValueOrDefault(userId, new()))
                .Select(e => (Record: FilesStore.Find(call.Store, userId, e.FileId), e.Time))
                .Where(e => e.Record is { IsFolder: false } r && FilesStore.IsLive(call.Store, userId, r))
                .Select(e => (e.Record!, e.Time)).ToList();
            total = records.Count;
            foreach (var (r, time) in records.Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 40))))
            {
                list.Add(new JsonObject
                {
                    ["file_id"] = r.Id, ["file_name"] = r.Name, ["parent_id"] = r.ParentId, ["file_size"] = r.Size, ["pick_code"] = r.PickCode,
                    ["sha1"] = r.Sha1, ["file_category"] = 1, ["ico"] = r.Extension, ["create_time"] = r.Created, ["update_time"] = time
                });
            }
        }
        return new JsonObject { ["state"] = true, ["error"] = "", ["data"] = new JsonObject { ["list"] = list, ["total"] = total } };
    }
}

/// <summary>The formats of stubs/libec115/ec115.c, as the client's native library makes and reads them.</summary>
public static class Ec115
{
    private static uint Fnv32(uint h, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            h = (h ^ b) * 0x01000193u;
        }
        return h;
    }

    private static ulong Fnv64(ulong h, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            h = (h ^ b) * 0x100000001b3ul;
        }
        return h;
    }

    private static uint Fnv32(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data) => Fnv32(Fnv32(0x811c9dc5u, key), data);

    private static ulong Fnv64(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data) => Fnv64(Fnv64(0xcbf29ce484222325ul, key), data);

    private static byte[] Xor(ulong seed, ReadOnlySpan<byte> input)
    {
        ulong s = seed == 0 ? 0x9e3779b97f4a7c15ul : seed, w = 0;
        var output = new byte[input.Length];
        for (var i = 0; i < input.Length; i++)
        {
            if (i % 8 == 0)
            {
                s ^= s >> 12;
                s ^= s << 25;
                s ^= s >> 27;
                w = s * 0x2545f4914f6cdd1dul;
            }
            output[i] = (byte)(input[i] ^ (byte)(w >> (8 * (i % 8))));
        }
        return output;
    }

    private static byte[] Le32(uint v)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, v);
        return bytes;
    }

    /// <summary>16 lowercase hex digits of fnv64(uid || plain): the k_ec the client sends with the body.</summary>
    public static string TokenOf(uint uid, byte[] plain) => Fnv64(Le32(uid), plain).ToString("x16");

    /// <summary>0xEC 0x15 || uid || nonce || plain XOR keystream, and its token.</summary>
    public static (byte[] Output, string Token) Encode(uint uid, byte[] plain)
    {
        var ub = Le32(uid);
        var nonce = Le32(Fnv32(ub, plain));
        return (new byte[] { 0xEC, 0x15 }.Concat(ub).Concat(nonce).Concat(Xor(Fnv64(ub, nonce), plain)).ToArray(), TokenOf(uid, plain));
    }

    public static byte[]? Decode(byte[] input, out uint uid)
    {
        uid = 0;
        if (input.Length < 10 || input[0] != 0xEC || input[1] != 0x15)
        {
            return null;
        }
        var plain = Xor(Fnv64(input.AsSpan(2, 4), input.AsSpan(6, 4)), input.AsSpan(10));
        uid = BinaryPrimitives.ReadUInt32LittleEndian(input.AsSpan(2));
        return Fnv32(input.AsSpan(2, 4), plain) == BinaryPrimitives.ReadUInt32LittleEndian(input.AsSpan(6)) ? plain : null;
    }

    /// <summary>ec115_get_token: fnv64(uid(4) || timestamp(8) || fileSize(8) || sha1 || 0 || preId || 0 || appVersion).</summary>
    public static string Token(uint uid, long timestamp, long fileSize, string sha1, string preId, string appVersion)
    {
        var head = new byte[20];
        BinaryPrimitives.WriteUInt32LittleEndian(head, uid);
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(4), timestamp);
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(12), fileSize);
        var h = Fnv64(0xcbf29ce484222325ul, head);
        foreach (var part in new[] { Encoding.UTF8.GetBytes(sha1), new byte[1], Encoding.UTF8.GetBytes(preId), new byte[1], Encoding.UTF8.GetBytes(appVersion) })
        {
            h = Fnv64(h, part);
        }
        return h.ToString("x16");
    }

    /// <summary>base64 of key(32) || nonce || plain XOR keystream.</summary>
    public static string M115Encode(byte[] plain, byte[] key)
    {
        var nonce = Le32(Fnv32(key, plain));
        return Convert.ToBase64String(key.Concat(nonce).Concat(Xor(Fnv64(key, nonce), plain)).ToArray());
    }

    /// <summary>The plain bytes and the client's key of an m115 text, or null.</summary>
    public static byte[]? M115Decode(string text, out byte[]? key)
    {
        key = null;
        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
        if (raw.Length < 36)
        {
            return null;
        }
        key = raw[..32];
        var plain = Xor(Fnv64(key, raw.AsSpan(32, 4)), raw.AsSpan(36));
        return Fnv32(key, plain) == BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(32)) ? plain : null;
    }

    /// <summary>An ec115 request body whose k_ec query field is its token: the sender's uid and the plain bytes.</summary>
    public static async Task<(uint Uid, byte[] Plain)?> ReadAsync(Call call)
    {
        var plain = Decode(await ObjectStorageRoutes.RawBodyAsync(call), out var uid);
        return plain != null && call.Context.Request.Query["k_ec"].ToString() == TokenOf(uid, plain) ? (uid, plain) : null;
    }
}
