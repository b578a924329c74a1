// Stand-in cloud server: friends, friend requests and chat between the accounts (site "pmsg", and
// the message host "msg" that hands out the chat session id), sending SMS codes and binding a phone
// with one (site "passportapi"). State in SocialStore.cs.
// Stand-in only: /standin/last-bind-code?phone=PHONE gives the last code sent for binding that
// phone; /standin/unfriend?user=NAME&friend=NAME ends a friendship and drops the requests between
// the two.
using System.Text.Json.Nodes;

namespace CloudServer;

public static class SocialRoutes
{
    private const string Api = "/api/1.0/wechatmini/5.0.5";

    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("msg", "/", call => call.Arg("ac") == "get_websocket_host"
            ? new { state = true, data = new { session_id = SocialStore.ChatSessionId(call.Session!), server = "msg" } }
            : new { state = false, data = (object?)null });

        router.Map("pmsg", Api + "/friend/list", FriendList);
        router.Map("pmsg", Api + "/friend/search", Search);
        router.Map("pmsg", Api + "/friend/add_friend_request", AddFriendRequest);
        router.Map("pmsg", Api + "/friend/get_info", call =>
        {
            lock (call.Store.Lock)
            {
                var link = SocialStore.Link(call.Store, call.User!.UserId, call.Arg("fid"));
                return link == null
                    ? new JsonObject { ["state"] = false, ["message"] = "对方不是你的好友" }
                    : new JsonObject { ["state"] = true, ["data"] = new JsonObject { ["fid"] = link.FriendId, ["notes"] = link.NoteName } };
            }
        });
        router.Map("pmsg", Api + "/friend/edit_info", EditInfo);
        router.Map("pmsg", Api + "/chat_history/ls", History);
        router.Map("pmsg", Api + "/chat/send", Send);
        router.Map("pmsg", Api + "/chat/set_read", SetRead);

        // The SMS code sent to a phone (for binding it, or for an SMS login: "tpl" names which),
        // and binding a phone with it.
        foreach (var client in new[] { "os_windows", "os_mac", "os_linux" })
        {
            router.Map("passportapi", $"/app/1.0/{client}/1.0/code/sms/mobile", call =>
            {
                SocialStore.SendSmsCode(call.Store, call.Arg("mobile"), call.Arg("tpl", "login_from_sms"));
                return new { state = 1, code = 0, message = "", data = new { mobile = call.Arg("mobile") } };
            }, needsSession: false);
            router.Map("passportapi", $"/app/1.0/{client}/1.0/user/bind_mobile", BindMobile, needsSession: false);
        }
        // Ends the friendship of two users (by name) and drops the requests between them, for tests.
        router.Map("local", "/standin/unfriend", call =>
        {
            lock (call.Store.Lock)
            {
                var ids = call.Store.Data.Users.Values.Where(u => u.UserName == call.Arg("user") || u.UserName == call.Arg("friend")).Select(u => u.UserId).ToList();
                call.Store.Data.FriendLinks.RemoveAll(l => ids.Contains(l.UserId) && ids.Contains(l.FriendId));
                call.Store.Data.FriendRequests.RemoveAll(r => ids.Contains(r.FromId) && ids.Contains(r.ToId));
            }
            call.Store.Save();
            return new { state = true };
        }, needsSession: false);
        router.Map("local", "/standin/last-bind-code", call =>
        {
            lock (call.Store.Lock)
            {
                return new { state = true, code = call.Store.Data.SentSmsCodes.GetValueOrDefault(call.Arg("phone") + "|bind_mobile", "") };
            }
        }, needsSession: false);
    }

    private static object FriendList(Call call)
    {
        var limit = Math.Max(call.IntArg("limit", 20), 1);
        var status = call.IntArg("status", 1);
        lock (call.Store.Lock)
        {
            var all = call.Store.Data.FriendLinks.Where(l => l.UserId == call.User!.UserId && status == 1).ToList();
            var list = new JsonArray(all.Skip(Math.Max(call.IntArg("page", 0), 0) * limit).Take(limit)
                .Select(l => (JsonNode)SocialStore.FriendItem(l, call.Store.Data.Users[l.FriendId])).ToArray());
            return new JsonObject { ["state"] = true, ["data"] = new JsonObject { ["count"] = all.Count, ["list"] = list } };
        }
    }

    /// <summary>Other users whose name, id or phone contains the keyword; a friend comes with the link's fields.</summary>
    private static object Search(Call call)
    {
        var keyword = call.Arg("keyword").Trim();
        lock (call.Store.Lock)
        {
            var found = call.Store.Data.Users.Values
                .Where(u => u.UserId != call.User!.UserId && keyword.Length > 0
                            && (u.UserName.Contains(keyword, StringComparison.OrdinalIgnoreCase) || u.UserId == keyword || u.Mobile == keyword))
                .Select(u => (JsonNode)SocialStore.FriendItem(SocialStore.Link(call.Store, call.User!.UserId, u.UserId), u));
            return new JsonObject { ["state"] = true, ["data"] = new JsonArray(found.ToArray()) };
        }
    }

    /// <summary>Asks a user to be friends; asking someone who has already asked you accepts their request.</summary>
    private static object AddFriendRequest(Call call)
    {
        var me = call.User!.UserId;
        var fid = call.Arg("fid");
        string message;
        lock (call.Store.Lock)
        {
            var data = call.Store.Data;
            if (!data.Users.ContainsKey(fid) || fid == me)
            {
                return new { state = false, message = "用户不存在" };
            }
            if (SocialStore.Link(call.Store, me, fid) != null)
            {
                return new { state = false, message = "对方已经是你的好友" };
            }
            var theirs = data.FriendRequests.FirstOrDefault(r => r.FromId == fid && r.ToId == me && r.Status == 0);
            if (theirs != null)
            {
                theirs.Status = 1;
                SocialStore.Befriend(call.Store, me, fid, call.Arg("note_name"));
                SocialStore.Link(call.Store, fid, me)!.NoteName = theirs.NoteName;
                message = "已添加为好友";
            }
            else
            {
                var mine = data.FriendRequests.FirstOrDefault(r => r.FromId == me && r.ToId == fid && r.Status == 0);
                if (mine == null)
                {
                    data.FriendRequests.Add(mine = new FriendRequestRecord { Id = call.Store.NewId(), FromId = me, ToId = fid, Created = Routes.Now() });
                }
                mine.Message = call.Arg("context");
                mine.NoteName = call.Arg("note_name");
                message = "好友请求已发送";
            }
        }
        call.Store.Save();
        return new { state = true, message };
    }

    /// <summary>Sets the note name of a friend; the body is JSON ({"fid", "notes"}). The state is an int here.</summary>
    private static object EditInfo(Call call)
    {
        var body = call.JsonBody();
        var fid = body?["fid"]?.ToString() ?? call.Arg("fid");
        lock (call.Store.Lock)
        {
            var link = SocialStore.Link(call.Store, call.User!.UserId, fid);
            if (link == null)
            {
                return new { state = 0, error = "对方不是你的好友" };
            }
            link.NoteName = body?["notes"]?.ToString() ?? call.Arg("notes");
            link.Updated = Routes.Now();
        }
        call.Store.Save();
        return new { state = 1, error = "" };
    }

    /// <summary>The last messages with each contact named in "contacts" ({"friend id": [..]}), oldest first.</summary>
    private static object History(Call call)
    {
        var me = call.User!.UserId;
        var limit = Math.Max(call.IntArg("limit", 50), 1);
        JsonObject? contacts;
        try
        {
            contacts = JsonNode.Parse(call.Arg("contacts", "{}")) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            contacts = null;
        }
        if (contacts == null)
        {
            return new { state = false, message = "参数错误" };
        }
        var data = new JsonObject();
        lock (call.Store.Lock)
        {
            foreach (var (contact, _) in contacts)
            {
                var list = call.Store.Data.ChatMessages
                    .Where(m => (m.FromId == me && m.ToId == contact) || (m.FromId == contact && m.ToId == me))
                    .OrderBy(m => m.SendTime).ThenBy(m => long.Parse(m.Mid)).TakeLast(limit)
                    .Select(m => (JsonNode)new JsonObject
                    {
                        ["mid"] = m.Mid, ["from_id"] = long.Parse(m.FromId), ["to_id"] = long.Parse(m.ToId),
                        ["send_time"] = m.SendTime, ["body"] = m.Body, ["is_read"] = m.Read ? 1 : 0
                    });
                data[contact] = new JsonObject { ["list"] = new JsonArray(list.ToArray()) };
            }
        }
        return new JsonObject { ["state"] = true, ["data"] = data };
    }

    /// <summary>Sends a message to a friend; only friends can be written to, with the chat session id of this login.</summary>
    private static object Send(Call call)
    {
        var me = call.User!.UserId;
        var contact = call.Arg("contact_id");
        var body = call.Arg("message");
        string? error = null;
        ChatRecord? record = null;
        lock (call.Store.Lock)
        {
            if (call.Arg("session_id") != SocialStore.ChatSessionId(call.Session!))
            {
                error = "会话已失效，请重新连接";
            }
            else if (SocialStore.Link(call.Store, me, contact) == null)
            {
                error = "对方不是你的好友";
            }
            else
            {
                try
                {
                    error = JsonNode.Parse(body) is JsonObject ? null : "消息格式错误";
                }
                catch (System.Text.Json.JsonException)
                {
                    error = "消息格式错误";
                }
            }
            if (error == null)
            {
                record = new ChatRecord { Mid = call.Store.NewId(), FromId = me, ToId = contact, Body = body, SendTime = Routes.Now() };
                call.Store.Data.ChatMessages.Add(record);
            }
        }
        if (record == null)
        {
            return new JsonObject
            {
                ["state"] = false, ["message"] = error,
                ["data"] = new JsonObject { ["contacts_map"] = new JsonObject { [contact] = new JsonArray(new JsonObject { ["state"] = 0, ["message"] = error }) } }
            };
        }
        call.Store.Save();
        return new JsonObject
        {
            ["state"] = true,
            ["data"] = new JsonObject { ["mid"] = record.Mid, ["send_time"] = record.SendTime, ["contacts_map"] = new JsonObject { [contact] = new JsonArray(new JsonObject { ["state"] = 1, ["mid"] = record.Mid }) } }
        };
    }

    /// <summary>Marks messages the contact sent to this user as read; every id must be one of them.</summary>
    private static object SetRead(Call call)
    {
        var me = call.User!.UserId;
        var contact = call.Arg("contact_id");
        var mids = call.ListArg("mid");
        lock (call.Store.Lock)
        {
            var messages = call.Store.Data.ChatMessages.Where(m => m.FromId == contact && m.ToId == me && mids.Contains(m.Mid)).ToList();
            if (mids.Count == 0 || messages.Count != mids.Distinct().Count())
            {
                return new { state = false, message = "消息不存在" };
            }
            messages.ForEach(m => m.Read = true);
        }
        call.Store.Save();
        return new { state = true, message = "" };
    }

    /// <summary>Binds the phone to the signed-in user (or the user a bind token names) with the code sent for binding.</summary>
    private static object BindMobile(Call call)
    {
        var phone = call.Arg("mobile");
        UserRecord? user;
        lock (call.Store.Lock)
        {
            user = call.User ?? call.Store.Data.Users.GetValueOrDefault(call.Store.Data.BindTokens.GetValueOrDefault(call.Arg("token"), ""));
        }
        if (user == null)
        {
            return new { state = 0, code = 990001, message = "登录超时，请重新登录" };
        }
        if (!SocialStore.TakeSmsCode(call.Store, phone, "bind_mobile", call.Arg("code")))
        {
            return new { state = 0, code = 40101010, message = "验证码错误或已过期" };
        }
        lock (call.Store.Lock)
        {
            user.Mobile = phone;
            call.Store.Data.BindTokens.Remove(call.Arg("token"));
        }
        call.Store.Save();
        return new { state = 1, code = 0, message = "", data = new { mobile = phone, bind_mobile = 0, user_id = long.Parse(user.UserId) } };
    }
}
