// Stand-in cloud server: family shares (site "webapi", /usershare/...): the list of mine and
// others', a share's info, statistics and its folder's files, copying from it to one's own files,
// cancelling, the members (list, permissions, removal), invite codes and the activities. State in
// FamilyShareStore.cs.
// Stand-in only: /standin/family-share?user=NAME&path=/a/b shares that folder of the user's tree
// (making it when missing) and answers its share_id; /standin/family-join?user=NAME&code=CODE plays
// that user accepting an invite (what the invite link does on the phone).
using System.Text.Json.Nodes;

namespace CloudServer;

public static class FamilyShareRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("webapi", "/usershare/list", List);
        router.Map("webapi", "/usershare/shareinfo", call => Member(call, share =>
        {
            var item = FamilyShareStore.Item(call.Store, share, call.User!.UserId);
            return new JsonObject
            {
                ["state"] = 1,
                ["data"] = new JsonObject
                {
                    ["share_id"] = share.Id, ["share_uid"] = share.OwnerId, ["share_fid"] = share.FolderId, ["share_ctime"] = share.Created,
                    ["file_name"] = item["file_name"]!.GetValue<string>(), ["file_count"] = item["file_count"]!.GetValue<int>(), ["share_count_limit"] = 0
                }
            };
        }));
        router.Map("webapi", "/usershare/files", Files);
        router.Map("webapi", "/usershare/statistics", call => Member(call, share =>
        {
            var records = FilesStore.Descendants(call.Store, share.OwnerId, share.FolderId);
            var today = DateTimeOffset.UtcNow.Date;
            return new JsonObject
            {
                ["state"] = 1,
                ["data"] = new JsonObject
                {
                    // The space is the owner's (every account may store 15 GB, as in FilesRoutes); the
                    // stand-in counts no downloads.
                    ["total_space"] = FilesStore.SpaceTotal, ["used_space"] = records.Sum(r => r.Size),
                    ["member_count"] = share.Members.Count,
                    ["total_file_count"] = records.Count(r => !r.IsFolder), ["total_folder_count"] = records.Count(r => r.IsFolder),
                    ["today_upload_count"] = records.Count(r => !r.IsFolder && DateTimeOffset.FromUnixTimeSeconds(r.Created).UtcDateTime >= today),
                    ["today_download_count"] = 0
                }
            };
        }));
        router.Map("webapi", "/usershare/copy", Copy);
        router.Map("webapi", "/usershare/cancel", call => Member(call, share =>
        {
            if (share.OwnerId != call.User!.UserId)
            {
                return Fail("只有创建者可以取消共享");
            }
            share.State = 0;
            call.Store.Save();
            return new JsonObject { ["state"] = true };
        }));
        router.Map("webapi", "/usershare/member", MemberAction);
        router.Map("webapi", "/usershare/invite", call => Member(call, share =>
        {
            if (share.OwnerId != call.User!.UserId)
            {
                return Fail("只有创建者可以邀请成员");
            }
            var code = ShareStore.NewCode("", 8, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789");
            share.Invites[code] = 0;
            FamilyShareStore.Log(share, call.User.UserId, 3, "生成了邀请链接");
            call.Store.Save();
            var host = string.Join('.', call.Context.Request.Host.Host.Split('.').Skip(1));
            return new JsonObject
            {
                ["state"] = true,
                ["data"] = new JsonObject { ["invite_code"] = code, ["invite_url"] = $"https://{host}/usershare/join?invite_code={code}" }
            };
        }));
        router.Map("webapi", "/usershare/action", call => Member(call, share =>
        {
            var page = share.Activities.AsEnumerable().Reverse().Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 50)));
            return new JsonObject
            {
                ["state"] = true,
                ["data"] = new JsonObject
                {
                    ["count"] = share.Activities.Count,
                    ["list"] = new JsonArray(page.Select(a => (JsonNode)new JsonObject
                    {
                        ["user_id"] = a.UserId, ["user_name"] = ShareStore.UserName(call.Store, a.UserId), ["face"] = "",
                        ["action_type"] = a.Type.ToString(), ["action_detail"] = a.Detail, ["create_time"] = a.Time.ToString()
                    }).ToArray())
                }
            };
        }));

        router.Map("local", "/standin/family-share", call =>
        {
            var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
            var parts = call.Arg("path").Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (user == null || parts.Length == 0)
            {
                return new { state = false, share_id = "" };
            }
            var folderId = "0";
            lock (call.Store.Lock)
            {
                foreach (var name in parts)
                {
                    folderId = (FilesStore.Children(call.Store, user.UserId, folderId).FirstOrDefault(r => r.IsFolder && r.Name == name)
                                ?? FilesStore.AddFolder(call.Store, user.UserId, folderId, name)).Id;
                }
            }
            return new { state = true, share_id = FamilyShareStore.Share(call.Store, user.UserId, folderId).Id };
        }, needsSession: false);
        router.Map("local", "/standin/family-join", call =>
        {
            var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
            var share = user == null ? null : FamilyShareStore.Join(call.Store, user.UserId, call.Arg("code").Trim().ToUpperInvariant());
            return new { state = share != null, share_id = share?.Id ?? "" };
        }, needsSession: false);
    }

    private static JsonObject Fail(string error, int errno = 990002) => new() { ["state"] = false, ["errno"] = errno, ["error"] = error };

    /// <summary>Runs an action on a live share the user belongs to (by share_id), under the lock.</summary>
    private static JsonObject Member(Call call, Func<FamilyShareRecord, JsonObject> action)
    {
        lock (call.Store.Lock)
        {
            var share = FamilyShareStore.Find(call.Store, call.Arg("share_id"), call.User!.UserId);
            return share == null ? Fail("共享不存在或已取消") : action(share);
        }
    }

    private static object List(Call call)
    {
        var userId = call.User!.UserId;
        lock (call.Store.Lock)
        {
            var type = call.Arg("type", "all");
            var shares = call.Store.Data.FamilyShares
                .Where(s => s.State == 1 && s.Members.Any(m => m.UserId == userId)
                            && (type == "mine" ? s.OwnerId == userId : type != "others" || s.OwnerId != userId))
                .OrderByDescending(s => s.Members.First(m => m.UserId == userId).JoinTime).ThenByDescending(s => long.Parse(s.Id)).ToList();
            var page = shares.Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 20)));
            return new JsonObject
            {
                ["state"] = 1,
                ["data"] = new JsonObject
                {
                    ["count"] = shares.Count.ToString(),
                    ["list"] = new JsonArray(page.Select(s => (JsonNode)FamilyShareStore.Item(call.Store, s, userId)).ToArray())
                }
            };
        }
    }

    /// <summary>A folder of the share (cid "0" is its own folder; a folder's "d" is dropped); needs preview.</summary>
    private static object Files(Call call) => Member(call, share =>
    {
        if (!FamilyShareStore.May(share, call.User!.UserId, FamilyShareStore.Preview))
        {
            return new JsonObject { ["state"] = 0, ["error"] = "没有浏览权限" };
        }
        var cid = ShareStore.PlainId(call.Arg("cid", "0"));
        var folder = FamilyShareStore.Within(call.Store, share, cid == "0" ? share.FolderId : cid);
        if (folder is not { IsFolder: true })
        {
            return new JsonObject { ["state"] = 0, ["error"] = "目录不存在" };
        }
        var children = FilesStore.Children(call.Store, share.OwnerId, folder.Id).OrderByDescending(r => r.IsFolder).ThenBy(r => r.Name, StringComparer.Ordinal).ToList();
        var page = children.Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 100)));
        return new JsonObject
        {
            ["state"] = 1, ["count"] = children.Count,
            ["data"] = new JsonArray(page.Select(r => (JsonNode)ShareStore.FileItem(call, r)).ToArray())
        };
    });

    /// <summary>Copies records of the share (fid, comma list) into the user's folder pid; needs copy.</summary>
    private static object Copy(Call call) => Member(call, share =>
    {
        var userId = call.User!.UserId;
        if (!FamilyShareStore.May(share, userId, FamilyShareStore.CopyOut))
        {
            return Fail("没有复制权限");
        }
        var records = call.ListArg("fid").Select(id => FamilyShareStore.Within(call.Store, share, ShareStore.PlainId(id))).ToList();
        var pid = call.Arg("pid", "0");
        if (records.Count == 0 || records.Any(r => r == null))
        {
            return Fail("文件不存在");
        }
        if (pid != "0" && !(FilesStore.Find(call.Store, userId, pid) is { IsFolder: true } target && FilesStore.IsLive(call.Store, userId, target)))
        {
            return Fail("目录不存在", 20130827);
        }
        int files = 0, folders = 0;
        records.ForEach(r => ShareStore.CopyAcross(call.Store, share.OwnerId, r!, userId, pid, ref files, ref folders));
        FamilyShareStore.Log(share, userId, 6, $"复制了 {files} 个文件到自己的网盘");
        call.Store.Save();
        return new JsonObject { ["state"] = true };
    });

    /// <summary>
    /// action=member_list (any member), priviset and remove (the owner, never on the creator; the
    /// stand-in keeps no uploads of members, so delete_file has nothing to delete).
    /// </summary>
    private static object MemberAction(Call call) => Member(call, share =>
    {
        var userId = call.User!.UserId;
        var action = call.Arg("action");
        if (action == "member_list")
        {
            return new JsonObject
            {
                ["state"] = true,
                ["data"] = new JsonObject
                {
                    ["list"] = new JsonArray(share.Members.Select(m => (JsonNode)new JsonObject
                    {
                        ["user_id"] = m.UserId, ["user_name"] = ShareStore.UserName(call.Store, m.UserId), ["face"] = "",
                        ["user_role"] = m.Role.ToString(),
                        ["user_privi"] = m.Role == 1 ? "all" : string.Join(",", m.Privileges.OrderBy(p => p)),
                        ["notice_set"] = "1", ["join_time"] = m.JoinTime.ToString()
                    }).ToArray())
                }
            };
        }
        if (share.OwnerId != userId)
        {
            return Fail("只有创建者可以管理成员");
        }
        if (action == "priviset")
        {
            var key = call.Form?.Keys.FirstOrDefault(k => k.StartsWith("privi_set[", StringComparison.Ordinal) && k.EndsWith(']')) ?? "";
            var member = share.Members.FirstOrDefault(m => key.Length > 11 && m.UserId == key[10..^1]);
            if (member == null || member.Role == 1)
            {
                return Fail(member == null ? "成员不存在" : "不能修改创建者的权限");
            }
            var privileges = call.Arg(key).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => int.TryParse(p, out var v) ? v : 0).ToList();
            if (privileges.Any(p => !FamilyShareStore.AllPrivileges.Contains(p)))
            {
                return Fail("权限不正确");
            }
            member.Privileges = privileges.Distinct().OrderBy(p => p).ToList();
            FamilyShareStore.Log(share, userId, 4, $"修改了 {ShareStore.UserName(call.Store, member.UserId)} 的权限");
        }
        else if (action == "remove")
        {
            var member = share.Members.FirstOrDefault(m => m.UserId == call.Arg("member_uid"));
            if (member == null || member.Role == 1)
            {
                return Fail(member == null ? "成员不存在" : "不能移除创建者");
            }
            share.Members.Remove(member);
            FamilyShareStore.Log(share, userId, 5, $"移除了成员 {ShareStore.UserName(call.Store, member.UserId)}");
        }
        else
        {
            return Fail("参数错误");
        }
        call.Store.Save();
        return new JsonObject { ["state"] = true };
    });
}
