// Stand-in cloud server: signing in (QR code, password with a captcha after repeated failures, SMS
// code, two-step SMS code), logging out, the user's profile and avatar. State in AuthStore.cs.
// Stand-in only: /standin/qr/confirm?uid=UID&user=NAME plays the phone that scans and confirms a QR
// code (the uid is printed when the code is issued); /standin/last-code?phone=PHONE[&tpl=TEMPLATE]
// gives the last SMS code sent to a phone (login_from_sms unless tpl names another template);
// /standin/user?name=NAME&password=PW&mobile=PHONE&twostep=1 adds (or updates) an account.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class AuthRoutes
{
    private static readonly string[] Clients = { "os_windows", "os_mac", "os_linux" };

    public static void Map(Router router, IConfiguration settings)
    {
        foreach (var client in Clients)
        {
            router.Map("qrcodeapi", $"/api/1.0/{client}/1.0/token", QrToken, needsSession: false);
            var app = $"/app/1.0/{client}/1.0";
            router.Map("passportapi", app + "/login/qrcode", QrLogin, needsSession: false);
            router.Map("passportapi", app + "/login/login", PasswordLogin, needsSession: false);
            router.Map("passportapi", app + "/login/sms", SmsLogin, needsSession: false);
            router.Map("passportapi", app + "/code/sms/login", SendTwoStepCode, needsSession: false);
            router.Map("passportapi", app + "/login/vip", TwoStepLogin, needsSession: false);
            router.Map("passportapi", app + "/logout/logout", Logout, needsSession: false);
        }
        router.Map("qrcodeapi", "/get/status", QrStatus, needsSession: false);
        router.Map("passportapi", "/user/info", UserInfo);
        router.Map("face", "/*", Avatar, needsSession: false);
        router.Map("captchaapi", "/", Captcha, needsSession: false);

        router.Map("local", "/standin/qr/confirm", ConfirmQr, needsSession: false);
        router.Map("local", "/standin/last-code", call =>
        {
            lock (call.Store.Lock)
            {
                var key = $"{call.Arg("phone")}|{call.Arg("tpl", "login_from_sms")}";
                return new { state = true, code = call.Store.Data.SentSmsCodes.GetValueOrDefault(key, "") };
            }
        }, needsSession: false);
        router.Map("local", "/standin/user", AddUser, needsSession: false);
    }

    private static JsonObject Fail(int code, string message) => new() { ["state"] = 0, ["code"] = code, ["message"] = message };

    /// <summary>The host of the same service with another first label (the avatar host).</summary>
    private static string SiblingHost(Call call, string label) =>
        string.Join('.', new[] { label }.Concat(call.Context.Request.Host.Host.Split('.').Skip(1)));

    private static string AvatarUrl(Call call, UserRecord user, string size) => $"https://{SiblingHost(call, "face")}/{user.UserId}/{size}.bmp";

    /// <summary>A new session for the user, answered in the shape every login path of the client reads.</summary>
    private static JsonObject LoginAnswer(Call call, UserRecord user)
    {
        var (uid, cid, seid, kid) = Store.CookieFields(call.Store.CreateSession(user.UserId));
        Console.WriteLine($"[stand-in] {user.UserName} signed in");
        return new JsonObject
        {
            ["state"] = 1, ["code"] = 0, ["message"] = "",
            ["data"] = new JsonObject
            {
                ["cookie"] = new JsonObject { ["UID"] = uid, ["CID"] = cid, ["SEID"] = seid, ["KID"] = kid },
                ["user_id"] = long.Parse(user.UserId), ["user_name"] = user.UserName, ["email"] = "", ["mobile"] = user.Mobile,
                ["face"] = new JsonObject { ["face_l"] = AvatarUrl(call, user, "l"), ["face_m"] = AvatarUrl(call, user, "m"), ["face_s"] = AvatarUrl(call, user, "s") },
                ["mark"] = user.VipLevel, ["is_vip"] = user.VipLevel > 0 ? 1 : 0,
                // The client takes 1 as "a phone must be bound first".
                ["bind_mobile"] = user.Mobile.Length == 0 ? 1 : 0
            }
        };
    }

    private static object QrToken(Call call)
    {
        var token = new QrTokenRecord { Uid = AuthStore.NewToken(), Sign = AuthStore.NewToken(), Time = Routes.Now() };
        lock (call.Store.Lock)
        {
            call.Store.Data.QrTokens[token.Uid] = token;
        }
        call.Store.Save();
        Console.WriteLine($"[stand-in] QR code {token.Uid} issued; the phone confirms it with /standin/qr/confirm?uid={token.Uid}&user=NAME");
        return new JsonObject
        {
            ["state"] = 1, ["code"] = 0, ["message"] = "",
            ["data"] = new JsonObject { ["uid"] = token.Uid, ["time"] = token.Time, ["sign"] = token.Sign, ["qrcode"] = $"https://{call.Context.Request.Host}/scan/?uid={token.Uid}" }
        };
    }

    /// <summary>A code is live for QrLifetime seconds; an unknown, mis-signed or stale one reads as expired (-1).</summary>
    private static object QrStatus(Call call)
    {
        lock (call.Store.Lock)
        {
            var token = call.Store.Data.QrTokens.GetValueOrDefault(call.Arg("uid"));
            var status = token == null || token.Sign != call.Arg("sign") || token.Time.ToString() != call.Arg("time")
                         || Routes.Now() - token.Time > AuthStore.QrLifetime
                ? -1 : token.Status;
            var msg = status switch { 0 => "等待扫码", 1 => "已扫码，等待确认", 2 => "已确认", _ => "二维码已过期" };
            return new JsonObject { ["state"] = 1, ["code"] = 0, ["message"] = "", ["data"] = new JsonObject { ["status"] = status, ["msg"] = msg } };
        }
    }

    private static object ConfirmQr(Call call)
    {
        lock (call.Store.Lock)
        {
            var token = call.Store.Data.QrTokens.GetValueOrDefault(call.Arg("uid"));
            var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
            if (token == null || user == null || Routes.Now() - token.Time > AuthStore.QrLifetime)
            {
                return new { state = false, message = token == null ? "no such QR code" : "no such user or the code expired" };
            }
            token.Status = 2;
            token.UserId = user.UserId;
        }
        call.Store.Save();
        return new { state = true, message = "confirmed" };
    }

    /// <summary>The client sends the confirmed code's uid as the account; a code signs in once.</summary>
    private static object QrLogin(Call call)
    {
        UserRecord? user;
        lock (call.Store.Lock)
        {
            var token = call.Store.Data.QrTokens.GetValueOrDefault(call.Arg("account"));
            if (token == null || token.Status != 2)
            {
                return Fail(40101017, "二维码未确认或已失效");
            }
            call.Store.Data.QrTokens.Remove(token.Uid);
            user = call.Store.Data.Users.GetValueOrDefault(token.UserId);
        }
        return user == null ? Fail(40101017, "二维码未确认或已失效") : LoginAnswer(call, user);
    }

    /// <summary>
    /// After CaptchaAfter wrong passwords in a row the account asks for a solved captcha (code
    /// 40103000) before it looks at the password; a two-step account answers 40101010 with its user
    /// id and masked phone instead of a session.
    /// </summary>
    private static object PasswordLogin(Call call)
    {
        JsonObject? answer = null;
        UserRecord? user;
        lock (call.Store.Lock)
        {
            var data = call.Store.Data;
            user = AuthStore.FindAccount(call.Store, call.Arg("account"));
            if (user == null)
            {
                return Fail(40101009, "账号或密码错误");
            }
            if (data.PasswordFailures.GetValueOrDefault(user.UserId) >= AuthStore.CaptchaAfter && !data.CaptchaTokens.Remove(call.Arg("ali_captcha")))
            {
                return Fail(40103000, "您的验证次数过多，请完成安全验证");
            }
            if (call.Arg("passwd") != AuthStore.PasswordHash(user.Password))
            {
                data.PasswordFailures[user.UserId] = data.PasswordFailures.GetValueOrDefault(user.UserId) + 1;
                answer = Fail(40101009, "账号或密码错误");
            }
            else
            {
                data.PasswordFailures.Remove(user.UserId);
                if (user.TwoStep)
                {
                    data.TwoStepPending[user.UserId] = Routes.Now();
                    answer = new JsonObject
                    {
                        ["state"] = 0, ["code"] = 40101010, ["message"] = "账号已开启两步验证",
                        ["data"] = new JsonObject { ["user_id"] = long.Parse(user.UserId), ["mobile"] = AuthStore.MaskedMobile(user.Mobile) }
                    };
                }
            }
        }
        call.Store.Save();
        return answer ?? LoginAnswer(call, user);
    }

    private static object SmsLogin(Call call)
    {
        var phone = call.Arg("account");
        UserRecord? user;
        lock (call.Store.Lock)
        {
            user = call.Store.Data.Users.Values.FirstOrDefault(u => u.Mobile.Length > 0 && u.Mobile == phone);
        }
        if (user == null)
        {
            return Fail(40101011, "该手机号未注册");
        }
        return SocialStore.TakeSmsCode(call.Store, phone, "login_from_sms", call.Arg("code"))
            ? LoginAnswer(call, user)
            : Fail(40101012, "验证码错误或已过期");
    }

    /// <summary>Sends the two-step code to the phone of a user whose password was just right.</summary>
    private static object SendTwoStepCode(Call call)
    {
        UserRecord? user;
        lock (call.Store.Lock)
        {
            var userId = call.Arg("user_id");
            user = Routes.Now() - call.Store.Data.TwoStepPending.GetValueOrDefault(userId) <= AuthStore.TwoStepLifetime
                ? call.Store.Data.Users.GetValueOrDefault(userId) : null;
        }
        if (user == null)
        {
            return new { state = false, message = "请先输入账号和密码" };
        }
        SocialStore.SendSmsCode(call.Store, user.Mobile, call.Arg("tpl", "login_from_two_step"));
        return new { state = true, message = "验证码已发送" };
    }

    private static object TwoStepLogin(Call call)
    {
        UserRecord? user;
        lock (call.Store.Lock)
        {
            user = AuthStore.FindAccount(call.Store, call.Arg("account"));
            if (user == null || Routes.Now() - call.Store.Data.TwoStepPending.GetValueOrDefault(user.UserId) > AuthStore.TwoStepLifetime)
            {
                return Fail(40101010, "请先输入账号和密码");
            }
        }
        if (!SocialStore.TakeSmsCode(call.Store, user.Mobile, "login_from_two_step", call.Arg("sms_code")))
        {
            return Fail(40101012, "验证码错误或已过期");
        }
        lock (call.Store.Lock)
        {
            call.Store.Data.TwoStepPending.Remove(user.UserId);
        }
        return LoginAnswer(call, user);
    }

    /// <summary>Ends the session the request carries.</summary>
    private static object Logout(Call call)
    {
        if (call.Session != null)
        {
            lock (call.Store.Lock)
            {
                call.Store.Data.Sessions.Remove(call.Session.Seid);
            }
            call.Store.Save();
        }
        return new { state = true };
    }

    /// <summary>The profile in the shape of the client's UserInfoResponse; the space is what the user's files take.</summary>
    private static object UserInfo(Call call)
    {
        var user = call.User!;
        var used = FilesStore.Descendants(call.Store, user.UserId, "0").Where(r => !r.IsFolder).Sum(r => r.Size);
        return new JsonObject
        {
            ["state"] = true, ["userId"] = user.UserId, ["userName"] = user.UserName, ["email"] = "", ["mobile"] = user.Mobile,
            ["avatar"] = AvatarUrl(call, user, "l"),
            ["space"] = new JsonObject { ["totalSize"] = FilesStore.SpaceTotal, ["usedSize"] = used },
            ["vip"] = new JsonObject { ["level"] = user.VipLevel, ["expireTime"] = 0 }, ["mark"] = user.VipLevel
        };
    }

    /// <summary>/{user id}/{l|m|s}.bmp: a square in a colour of the user's own, 96, 48 or 24 pixels wide.</summary>
    private static async Task<object?> Avatar(Call call)
    {
        var parts = call.Context.Request.Path.Value!.Trim('/').Split('/');
        bool known;
        lock (call.Store.Lock)
        {
            known = parts.Length == 2 && call.Store.Data.Users.ContainsKey(parts[0]);
        }
        if (!known)
        {
            call.Context.Response.StatusCode = 404;
            return new { state = false };
        }
        var side = parts[1].StartsWith('s') ? 24 : parts[1].StartsWith('m') ? 48 : 96;
        var rgb = SHA1.HashData(Encoding.UTF8.GetBytes(parts[0]));
        var rowBytes = side * 3;
        var bmp = new byte[54 + rowBytes * side];
        void Put(int at, int value) => BitConverter.GetBytes(value).CopyTo(bmp, at);
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        Put(2, bmp.Length);
        Put(10, 54);
        Put(14, 40);
        Put(18, side);
        Put(22, side);
        bmp[26] = 1;
        bmp[28] = 24;
        for (var i = 54; i < bmp.Length; i += 3)
        {
            bmp[i] = (byte)(rgb[2] / 2 + 64);
            bmp[i + 1] = (byte)(rgb[1] / 2 + 64);
            bmp[i + 2] = (byte)(rgb[0] / 2 + 64);
        }
        call.Context.Response.ContentType = "image/bmp";
        await call.Context.Response.Body.WriteAsync(bmp);
        return null;
    }

    /// <summary>
    /// ?ac=ali_captcha&amp;callback=URL shows a sum to work out; the page posts its answer to
    /// ?ac=ali_vali, which on the right answer sends the browser to the callback with
    /// success=true&amp;token=TOKEN (the token a login then sends as ali_captcha) and otherwise
    /// shows a new sum. The callback must be on this machine.
    /// </summary>
    private static async Task<object?> Captcha(Call call)
    {
        var callback = call.Arg("callback");
        if (!Uri.TryCreate(callback, UriKind.Absolute, out var target) || !target.IsLoopback)
        {
            call.Context.Response.StatusCode = 400;
            return new { state = false, message = "callback must be a local address" };
        }
        var error = "";
        if (call.Arg("ac") == "ali_vali")
        {
            string? answer;
            lock (call.Store.Lock)
            {
                call.Store.Data.CaptchaChallenges.Remove(call.Arg("challenge"), out answer);
            }
            if (answer != null && answer == call.Arg("answer").Trim())
            {
                var token = AuthStore.NewToken();
                lock (call.Store.Lock)
                {
                    call.Store.Data.CaptchaTokens[token] = Routes.Now();
                }
                call.Store.Save();
                call.Context.Response.Redirect($"{callback}{(callback.Contains('?') ? '&' : '?')}success=true&token={token}");
                return null;
            }
            error = "<p style='color:#c00'>答案不对，请再试一次</p>";
        }
        else if (call.Arg("ac") != "ali_captcha")
        {
            return new { state = false, message = "unknown ac" };
        }

        var a = RandomNumberGenerator.GetInt32(2, 20);
        var b = RandomNumberGenerator.GetInt32(2, 20);
        var id = AuthStore.NewToken();
        lock (call.Store.Lock)
        {
            call.Store.Data.CaptchaChallenges[id] = (a + b).ToString();
        }
        call.Store.Save();
        call.Context.Response.ContentType = "text/html; charset=utf-8";
        await call.Context.Response.WriteAsync(
            "<!doctype html><html><head><meta charset='utf-8'><title>安全验证</title></head>" +
            "<body style='font-family:sans-serif;text-align:center;padding:40px'><h2>安全验证</h2>" + error +
            "<form method='post' action='/?ac=ali_vali'>" +
            $"<p>请计算：<b id='sum'>{a} + {b}</b> = ?</p><input name='answer' autofocus> " +
            $"<input type='hidden' name='challenge' value='{id}'><input type='hidden' name='callback' value='{WebUtility.HtmlEncode(callback)}'>" +
            "<button type='submit'>验证</button></form></body></html>");
        return null;
    }

    private static object AddUser(Call call)
    {
        var name = call.Arg("name");
        if (name.Length == 0)
        {
            return new { state = false, user_id = "" };
        }
        UserRecord? user;
        lock (call.Store.Lock)
        {
            user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == name);
            if (user == null)
            {
                user = new UserRecord { UserId = call.Store.NewId(), UserName = name };
                call.Store.Data.Users[user.UserId] = user;
            }
            user.Password = call.Arg("password", user.Password);
            user.Mobile = call.Arg("mobile", user.Mobile);
            user.TwoStep = call.Arg("twostep") == "1";
        }
        call.Store.Save();
        return new { state = true, user_id = user.UserId };
    }
}
