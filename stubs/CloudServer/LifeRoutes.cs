// Stand-in cloud server: the web pages the social, chat and life views show (on Linux the app
// opens them in the system browser). Plain HTML built from the request and the state: the page's
// section, and, when the request carries a session, the user's friends, recent messages and
// membership.
using System.Net;
using System.Text;

namespace CloudServer;

public static class LifeRoutes
{
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["/social/jianghu"] = "江湖", ["/social/community"] = "社区", ["/social/games/lucky5"] = "游戏",
        ["/social/chat"] = "聊天", ["/chat"] = "聊天", ["/life/mine/vip"] = "我的会员"
    };

    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("f", "/social/*", Page, needsSession: false);
        router.Map("f", "/life/*", Page, needsSession: false);
        router.Map("web", "/chat", Page, needsSession: false);
    }

    private static async Task<object?> Page(Call call)
    {
        var path = call.Context.Request.Path.Value?.TrimEnd('/') ?? "";
        if (!Titles.TryGetValue(path, out var title))
        {
            call.Context.Response.StatusCode = 404;
            title = "页面不存在";
        }
        var html = new StringBuilder($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>");
        lock (call.Store.Lock)
        {
            var user = call.User;
            html.Append(user == null ? "<p>未登录</p>" : $"<p>当前用户：{WebUtility.HtmlEncode(user.UserName)}（{user.UserId}）</p>");
            if (user != null && path.EndsWith("/chat"))
            {
                html.Append("<ul>");
                foreach (var link in call.Store.Data.FriendLinks.Where(l => l.UserId == user.UserId))
                {
                    var friend = call.Store.Data.Users[link.FriendId];
                    var last = call.Store.Data.ChatMessages.LastOrDefault(m => (m.FromId == user.UserId && m.ToId == friend.UserId) || (m.FromId == friend.UserId && m.ToId == user.UserId));
                    html.Append($"<li>{WebUtility.HtmlEncode(link.NoteName.Length > 0 ? link.NoteName : friend.UserName)}：{WebUtility.HtmlEncode(last?.Body ?? "暂无消息")}</li>");
                }
                html.Append("</ul>");
            }
            if (user != null && path == "/life/mine/vip")
            {
                html.Append(user.VipLevel > 0 ? $"<p>会员等级 {user.VipLevel}</p>" : "<p>你还不是会员</p>");
            }
        }
        html.Append("</body></html>");
        call.Context.Response.ContentType = "text/html; charset=utf-8";
        await call.Context.Response.WriteAsync(html.ToString());
        return null;
    }
}
