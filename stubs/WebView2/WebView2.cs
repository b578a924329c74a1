// Stand-in for the Microsoft.Web.WebView2 package (Core + WinForms), used by Talrovik's PlatformWebView and MainWindow; it never renders.
namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// There is no browser runtime behind this stand-in: CreateAsync always fails with
    /// PlatformNotSupportedException (both callers catch it), so no CoreWebView2 ever exists and
    /// PlatformWebView's paths that need one return early.
    /// </summary>
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromException<CoreWebView2Environment>(
                new PlatformNotSupportedException("No WebView2 runtime in this build; the system browser is used instead."));
    }

    public sealed class CoreWebView2
    {
        private CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

        public void Navigate(string uri) => throw new PlatformNotSupportedException();
        public void NavigateToString(string htmlContent) => throw new PlatformNotSupportedException();
        public Task<string> ExecuteScriptAsync(string javaScript) => throw new PlatformNotSupportedException();
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "";
    }

    public sealed class CoreWebView2CookieManager
    {
        internal CoreWebView2CookieManager() { }

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path)
            => new(name, value, domain, path);

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie) => throw new PlatformNotSupportedException();
    }

    public sealed class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path)
        {
            Name = name;
            Value = value;
            Domain = domain;
            Path = path;
        }

        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }
        public string Path { get; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs() { }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

        public string WebMessageAsJson { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : System.Windows.Forms.Control
    {
        /// <summary>Stays null: the stand-in has no browser core.</summary>
        public CoreWebView2? CoreWebView2 { get; private set; }

        public System.Drawing.Color DefaultBackgroundColor { get; set; } = System.Drawing.Color.White;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
            => Task.FromException(new PlatformNotSupportedException("No WebView2 runtime in this build."));
    }
}

namespace System.Windows.Forms
{
    public enum DockStyle { None, Top, Bottom, Left, Right, Fill }

    /// <summary>
    /// Holds the layout values PlatformWebView sets. It creates no native window: Handle is zero,
    /// which an embedding host receives as an empty native child.
    /// </summary>
    public class Control : IDisposable
    {
        public DockStyle Dock { get; set; }
        public bool Visible { get; set; } = true;
        public int Width { get; set; }
        public int Height { get; set; }
        public IntPtr Handle => IntPtr.Zero;

        public void Dispose() { }
    }
}
