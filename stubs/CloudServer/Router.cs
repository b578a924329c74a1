// Stand-in cloud server: routes each request by its site (the first label of the host it was sent
// to) and its path to a handler.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace CloudServer;

/// <summary>One request as a handler sees it.</summary>
public sealed class Call
{
    public Call(HttpContext context, Store store, string site, IFormCollection? form, string body)
    {
        Context = context;
        Store = store;
        Site = site;
        Form = form;
        Body = body;
    }

    public HttpContext Context { get; }
    public Store Store { get; }
    public string Site { get; }
    public IFormCollection? Form { get; }
    /// <summary>The request body as text (empty for a form, whose fields are in Form).</summary>
    public string Body { get; }
    /// <summary>The signed-in user, when the request carries a live session cookie.</summary>
    public UserRecord? User { get; set; }
    public SessionRecord? Session { get; set; }

    /// <summary>A query or form field, or the fallback.</summary>
    public string Arg(string name, string fallback = "")
    {
        if (Context.Request.Query.TryGetValue(name, out var q) && q.Count > 0)
        {
            return q.ToString();
        }
        if (Form != null && Form.TryGetValue(name, out var f) && f.Count > 0)
        {
            return f.ToString();
        }
        return fallback;
    }

    public int IntArg(string name, int fallback) => int.TryParse(Arg(name), out var v) ? v : fallback;

    /// <summary>Form fields that repeat with an index, such as fid[0], fid[1] …, or one comma-separated field.</summary>
    public List<string> ListArg(string name)
    {
        var values = new List<string>();
        for (var i = 0; ; i++)
        {
            var v = Arg($"{name}[{i}]");
            if (v.Length == 0)
            {
                break;
            }
            values.Add(v);
        }
        if (values.Count == 0)
        {
            values.AddRange(Arg(name).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        return values;
    }

    public JsonNode? JsonBody() => Body.Length == 0 ? null : JsonNode.Parse(Body);
}

public delegate Task<object?> Handler(Call call);

public sealed class Router
{
    private sealed record Route(string Site, string Path, bool Prefix, bool NeedsSession, Handler Handler);

    private readonly List<Route> _routes = new();
    private readonly Store _store;

    public Router(Store store)
    {
        _store = store;
    }

    /// <summary>
    /// Registers a handler. A path that ends in "*" matches every path that starts with the rest.
    /// A handler's result is written as JSON; null means it has written the answer itself.
    /// </summary>
    public void Map(string site, string path, Handler handler, bool needsSession = true)
    {
        var prefix = path.EndsWith('*');
        _routes.Add(new Route(site, Normalize(prefix ? path.TrimEnd('*') : path), prefix, needsSession, handler));
    }

    public void Map(string site, string path, Func<Call, object?> handler, bool needsSession = true) =>
        Map(site, path, call => Task.FromResult(handler(call)), needsSession);

    public static string SiteOf(string host)
    {
        if (host == "localhost" || System.Net.IPAddress.TryParse(host, out _))
        {
            return "local";
        }
        var labels = host.Split('.');
        return labels.Length <= 2 ? "web" : labels[0];
    }

    private static string Normalize(string path) => path.Length > 1 ? path.TrimEnd('/') : path;

    public async Task HandleAsync(HttpContext context)
    {
        var site = SiteOf(context.Request.Host.Host);
        var path = Normalize(context.Request.Path.Value ?? "/");
        var route = _routes.FirstOrDefault(r => r.Site == site && !r.Prefix && r.Path == path)
                    ?? _routes.Where(r => r.Site == site && r.Prefix && path.StartsWith(r.Path, StringComparison.Ordinal))
                              .OrderByDescending(r => r.Path.Length).FirstOrDefault();
        if (route == null)
        {
            Console.WriteLine($"[stand-in] no handler: {context.Request.Method} {site} {path}{context.Request.QueryString}");
            context.Response.StatusCode = 404;
            await context.Response.WriteAsJsonAsync(new { state = false, errno = 404, error = "no such endpoint" });
            return;
        }

        IFormCollection? form = null;
        var body = "";
        // Buffered, so a handler that needs the raw bytes can read the body again.
        context.Request.EnableBuffering();
        if (context.Request.HasFormContentType)
        {
            form = await context.Request.ReadFormAsync();
        }
        else if (context.Request.ContentLength is > 0 || context.Request.Headers.TransferEncoding.Count > 0)
        {
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true);
            body = await reader.ReadToEndAsync();
        }
        context.Request.Body.Position = 0;

        var call = new Call(context, _store, site, form, body);
        var seid = ReadCookie(context, "SEID");
        lock (_store.Lock)
        {
            if (seid != null && _store.Data.Sessions.TryGetValue(seid, out var session))
            {
                call.Session = session;
                call.User = _store.Data.Users.GetValueOrDefault(session.UserId);
            }
        }
        if (route.NeedsSession && call.User == null)
        {
            // The answer the client takes as an expired login.
            await context.Response.WriteAsJsonAsync(new { state = false, errno = 990001, error = "登录超时，请重新登录" });
            return;
        }

        var result = await route.Handler(call);
        if (result != null)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(result is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(result));
        }
    }

    public static string? ReadCookie(HttpContext context, string name)
    {
        foreach (var header in context.Request.Headers.Cookie)
        {
            foreach (var part in (header ?? "").Split(';'))
            {
                var pair = part.Trim().Split('=', 2);
                if (pair.Length == 2 && pair[0] == name && pair[1].Length > 0)
                {
                    return pair[1];
                }
            }
        }
        return null;
    }
}
