// Stand-in cloud server: share links (site "webapi"): the check and creation of a share
// (/share/send), my shares (/share/slist, /share/snap, /share/access_users), their settings
// (/share/update, /share/skip_login), cancelling and sharing again, receiving a share by its code
// and receive code (/share/receive, is_check=1 only checks), the receive list (/share/rlist,
// /share/rclear) and the recent-receive history (/history/receive_list). State in ShareStore.cs.
using System.Text.Json.Nodes;

namespace CloudServer;

public static class ShareRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("webapi", "/share/send", Send);
        router.Map("webapi", "/share/slist", List);
        router.Map("webapi", "/share/snap", call => Own(call, share =>
        {
            var data = ShareStore.Item(call, share);
            data["list"] = new JsonArray(ShareStore.Records(call.Store, share).Select(r => (JsonNode)ShareStore.FileItem(call, r)).ToArray());
            return new JsonObject { ["state"] = 1, ["data"] = data };
        }));
        router.Map("webapi", "/share/access_users", call => Own(call, share => new JsonObject
        {
            ["state"] = 1,
            ["list"] = new JsonArray(share.Visitors.OrderByDescending(v => v.Value).Select(v => (JsonNode)new JsonObject
            {
                ["user_id"] = v.Key, ["user_name"] = ShareStore.UserName(call.Store, v.Key), ["avatar"] = "", ["access_time"] = v.Value
            }).ToArray())
        }));
        router.Map("webapi", "/share/update", Update);
        router.Map("webapi", "/share/skip_login", call => Own(call, share =>
        {
            share.SkipLogin = call.Arg("state") == "1";
            call.Store.Save();
            return new JsonObject { ["state"] = 1, ["skip_state"] = share.SkipLogin ? 1 : 0, ["skip_quota"] = 0, ["used_quota"] = 0 };
        }));
        router.Map("webapi", "/share/cancel", call => Own(call, share =>
        {
            share.State = 0;
            call.Store.Save();
            return new JsonObject { ["state"] = 1 };
        }));
        router.Map("webapi", "/share/reshare", call => Own(call, share =>
        {
            if (ShareStore.Records(call.Store, share).Count == 0)
            {
                return Fail("分享的文件已删除");
            }
            share.State = 1;
            share.ExpireTime = ShareStore.ExpiryFrom(Routes.Now(), share.Duration);
            call.Store.Save();
            return new JsonObject { ["state"] = 1, ["data"] = ShareStore.Item(call, share) };
        }));
        router.Map("webapi", "/share/receive", Receive);
        router.Map("webapi", "/share/rlist", ReceiveList);
        router.Map("webapi", "/share/rclear", call =>
        {
            lock (call.Store.Lock)
            {
                call.Store.Data.ShareReceives.Where(r => r.UserId == call.User!.UserId).ToList().ForEach(r => r.Cleared = true);
            }
            call.Store.Save();
            return new JsonObject { ["state"] = 1 };
        });
        router.Map("webapi", "/history/receive_list", History);
    }

    private static JsonObject Fail(string error, int errno = 990002) =>
        new() { ["state"] = 0, ["errno"] = errno, ["error"] = error };

    /// <summary>Runs an action on one of the user's own shares (by share_code), under the lock.</summary>
    private static JsonObject Own(Call call, Func<ShareRecord, JsonObject> action)
    {
        lock (call.Store.Lock)
        {
            var share = ShareStore.Find(call.Store, call.Arg("share_code"));
            return share == null || share.OwnerId != call.User!.UserId ? Fail("分享不存在", 20009) : action(share);
        }
    }

    /// <summary>
    /// ignore_warn=0 checks the files only (nothing here warns); ignore_warn=1 creates the share
    /// with the receive code given (or a new one) and the duration in days (7 unless given).
    /// </summary>
    private static object Send(Call call)
    {
        var userId = call.User!.UserId;
        var ids = call.ListArg("file_ids");
        lock (call.Store.Lock)
        {
            var records = ids.Select(id => FilesStore.Find(call.Store, userId, id)).ToList();
            if (records.Count == 0 || records.Any(r => r == null || !FilesStore.IsLive(call.Store, userId, r)))
            {
                return Fail("请选择要分享的文件");
            }
            if (call.Arg("ignore_warn") != "1")
            {
                return new JsonObject { ["state"] = 1, ["message"] = "", ["warning_file"] = new JsonArray() };
            }
            var code = call.Arg("receive_code");
            if (code.Length > 0 && !ShareStore.IsReceiveCode(code))
            {
                return Fail("提取码必须是4位数字或字母");
            }
            var duration = call.IntArg("share_duration", 7);
            if (!ShareStore.Durations.Contains(duration))
            {
                return Fail("分享时长不正确");
            }
            var share = new ShareRecord
            {
                Code = ShareStore.NewCode("sw", 10),
                OwnerId = userId,
                FileIds = records.Select(r => r!.Id).ToList(),
                ReceiveCode = code.Length > 0 ? code : ShareStore.NewCode("", 4),
                Duration = duration,
                ReceiveUserLimit = call.IntArg("receive_user_limit", 0),
                AutoRenewal = call.Arg("auto_renewal") == "1",
                Created = Routes.Now(),
                ExpireTime = ShareStore.ExpiryFrom(Routes.Now(), duration)
            };
            call.Store.Data.Shares.Add(share);
            call.Store.Save();
            return new JsonObject
            {
                ["state"] = 1,
                ["data"] = new JsonObject
                {
                    ["share_code"] = share.Code, ["share_url"] = ShareStore.Url(call, share.Code), ["receive_code"] = share.ReceiveCode,
                    ["share_title"] = ShareStore.Title(records!), ["share_ex_time"] = share.ExpireTime
                }
            };
        }
    }

    private static object List(Call call)
    {
        lock (call.Store.Lock)
        {
            var shares = call.Store.Data.Shares.Where(s => s.OwnerId == call.User!.UserId).Reverse().OrderByDescending(s => s.Created).ToList();
            var page = shares.Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 20)))
                .Select(s => (JsonNode)ShareStore.Item(call, ShareStore.Find(call.Store, s.Code)!)).ToArray();
            return new JsonObject { ["state"] = 1, ["count"] = shares.Count, ["list"] = new JsonArray(page) };
        }
    }

    /// <summary>
    /// receive_code empty keeps it; share_duration restarts the expiry from now; auto_renewal
    /// turns the auto renewal on or off; user_id the comma-separated users who alone may open the share.
    /// </summary>
    private static object Update(Call call) => Own(call, share =>
    {
        var code = call.Arg("receive_code");
        if (code.Length > 0 && !ShareStore.IsReceiveCode(code))
        {
            return Fail("提取码必须是4位数字或字母");
        }
        var duration = call.IntArg("share_duration", share.Duration);
        if (!ShareStore.Durations.Contains(duration))
        {
            return Fail("分享时长不正确");
        }
        if (code.Length > 0)
        {
            share.ReceiveCode = code;
        }
        if (call.Arg("share_duration").Length > 0)
        {
            share.Duration = duration;
            share.ExpireTime = ShareStore.ExpiryFrom(Routes.Now(), duration);
        }
        if (call.Arg("auto_renewal").Length > 0)
        {
            share.AutoRenewal = call.Arg("auto_renewal") == "1";
        }
        if (call.Arg("user_id").Length > 0)
        {
            share.AccessUserIds = call.ListArg("user_id");
        }
        if (call.Arg("receive_user_limit").Length > 0)
        {
            share.ReceiveUserLimit = call.IntArg("receive_user_limit", 0);
        }
        call.Store.Save();
        return new JsonObject { ["state"] = 1 };
    });

    private static JsonObject ReceiveFail(string error, int errno) => new() { ["state"] = false, ["errno"] = errno, ["error"] = error };

    /// <summary>
    /// Checks the share and its receive code (errno 20006 none given, 20004 wrong, 20009 cancelled,
    /// 20010 expired); a user who has received the share before, and its owner, need no code. With
    /// is_check=1 that is all; otherwise the shared records are copied into the folder cid.
    /// </summary>
    private static object Receive(Call call)
    {
        var userId = call.User!.UserId;
        lock (call.Store.Lock)
        {
            var share = ShareStore.Find(call.Store, call.Arg("share_code"));
            var records = share == null ? new List<FileRecord>() : ShareStore.Records(call.Store, share);
            if (share == null || records.Count == 0)
            {
                return ReceiveFail("分享不存在或已被删除", 20009);
            }
            if (share.State != 1)
            {
                return ReceiveFail("分享已取消", 20009);
            }
            if (ShareStore.IsExpired(share))
            {
                return ReceiveFail("分享已过期", 20010);
            }
            if (share.AccessUserIds.Count > 0 && share.OwnerId != userId && !share.AccessUserIds.Contains(userId))
            {
                return ReceiveFail("你没有访问此分享的权限", 990002);
            }
            var known = share.OwnerId == userId || call.Store.Data.ShareReceives.Any(r => r.UserId == userId && r.ShareCode == share.Code);
            var code = call.Arg("receive_code");
            if (!known && code.Length == 0)
            {
                return ReceiveFail("请输入访问码", 20006);
            }
            if (!known && code != share.ReceiveCode)
            {
                return ReceiveFail("访问码错误", 20004);
            }
            share.Visitors[userId] = Routes.Now();
            var title = ShareStore.Title(records);
            var size = ShareStore.Size(call.Store, share.OwnerId, records);
            if (call.Arg("is_check") == "1")
            {
                call.Store.Save();
                return new JsonObject { ["state"] = true, ["data"] = new JsonObject { ["receive_title"] = title, ["receive_size"] = size } };
            }
            var cid = call.Arg("cid", "0");
            if (cid != "0" && !(FilesStore.Find(call.Store, userId, cid) is { IsFolder: true } folder && FilesStore.IsLive(call.Store, userId, folder)))
            {
                return ReceiveFail("目录不存在", 20130827);
            }
            int files = 0, folders = 0;
            var copies = records.Select(r => ShareStore.CopyAcross(call.Store, share.OwnerId, r, userId, cid, ref files, ref folders).Id).ToList();
            share.ReceiveCount++;
            call.Store.Data.ShareReceives.Add(new ReceiveRecord
            {
                Id = call.Store.NewId(), UserId = userId, ShareCode = share.Code, Title = title, FromUserId = share.OwnerId,
                Time = Routes.Now(), FileIds = copies
            });
            call.Store.Save();
            return new JsonObject
            {
                ["state"] = true,
                ["data"] = new JsonObject
                {
                    ["pid"] = cid, ["recv_file_count"] = files, ["recv_folder_count"] = folders,
                    ["receive_title"] = title, ["receive_size"] = size
                }
            };
        }
    }

    private static object ReceiveList(Call call)
    {
        lock (call.Store.Lock)
        {
            var receives = call.Store.Data.ShareReceives.Where(r => r.UserId == call.User!.UserId && !r.Cleared).OrderByDescending(r => r.Time).ThenByDescending(r => long.Parse(r.Id)).ToList();
            var page = receives.Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 20)));
            return new JsonObject
            {
                ["state"] = 1,
                ["count"] = receives.Count,
                ["list"] = new JsonArray(page.Select(r => (JsonNode)new JsonObject
                {
                    ["receive_id"] = r.Id, ["file_name"] = r.Title, ["share_code"] = r.ShareCode,
                    ["receive_time"] = r.Time, ["from_user"] = ShareStore.UserName(call.Store, r.FromUserId)
                }).ToArray())
            };
        }
    }

    /// <summary>The live top-level records the user received, newest first, in the history shape.</summary>
    private static object History(Call call)
    {
        var userId = call.User!.UserId;
        lock (call.Store.Lock)
        {
            var received = call.Store.Data.ShareReceives.Where(r => r.UserId == userId).OrderByDescending(r => r.Time).ThenByDescending(r => long.Parse(r.Id))
                .SelectMany(r => r.FileIds.Select(id => (Time: r.Time, Record: FilesStore.Find(call.Store, userId, id))))
                .Where(x => x.Record != null && FilesStore.IsLive(call.Store, userId, x.Record)).ToList();
            var page = received.Skip(Math.Max(0, call.IntArg("offset", 0))).Take(Math.Max(1, call.IntArg("limit", 40)));
            return new JsonObject
            {
                ["state"] = true,
                ["data"] = new JsonObject
                {
                    ["total"] = received.Count,
                    ["list"] = new JsonArray(page.Select(x => (JsonNode)new JsonObject
                    {
                        ["file_id"] = x.Record!.Id, ["file_name"] = x.Record.Name, ["parent_id"] = x.Record.ParentId,
                        ["file_size"] = x.Record.IsFolder ? FilesStore.Descendants(call.Store, userId, x.Record.Id).Sum(d => d.Size) : x.Record.Size,
                        ["pick_code"] = x.Record.PickCode, ["sha1"] = x.Record.Sha1, ["file_category"] = x.Record.IsFolder ? 0 : 1,
                        ["ico"] = x.Record.Extension, ["receive_time"] = x.Time, ["update_time"] = x.Time
                    }).ToArray())
                }
            };
        }
    }
}
