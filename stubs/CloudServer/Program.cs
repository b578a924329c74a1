// Stand-in cloud server for Talrovik: the cloud drive service can't be had here, so this small
// program answers the app's HTTPS hosts from its own state. The app reaches it as its HTTPS proxy
// (HTTPS_PROXY) and trusts its CA (SSL_CERT_FILE); see the README.
using System.Net;
using CloudServer;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
var dataDirectory = Path.GetFullPath(settings["DataDirectory"] ?? "data", builder.Environment.ContentRootPath);
Directory.CreateDirectory(dataDirectory);

var accounts = settings.GetSection("Accounts").Get<List<UserRecord>>() ?? new();
var store = new Store(dataDirectory, accounts);
var ca = new CertificateAuthority(dataDirectory);
var router = new Router(store);
Routes.MapAll(router, settings);

// The web app itself listens on a free loopback port that only the proxy front talks to.
builder.WebHost.ConfigureKestrel(options =>
{
    options.Listen(IPAddress.Loopback, 0);
    options.Limits.MaxRequestBodySize = null; // the app sends files under 100 MiB in one request
});
var app = builder.Build();
app.Run(router.HandleAsync);
await app.StartAsync();
var innerPort = new Uri(app.Urls.First()).Port;

var proxyPort = int.Parse(settings["ProxyPort"] ?? "8765");
var proxy = new ProxyListener(proxyPort, innerPort, ca);
Console.WriteLine($"[stand-in] proxy on 127.0.0.1:{proxyPort}, CA at {ca.CaPemPath}");
await proxy.RunAsync(app.Lifetime.ApplicationStopping);
