using System;
using System.IO;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Talrovik.Services;

namespace Talrovik.Controls;

/// <summary>
/// WebView control that hosts a native WebView2 on Windows
/// </summary>
public class PlatformWebView : NativeControlHost
{
    public static readonly StyledProperty<string> UrlProperty =
        AvaloniaProperty.Register<PlatformWebView, string>(nameof(Url), string.Empty);

    public static readonly StyledProperty<string> CookiesProperty =
        AvaloniaProperty.Register<PlatformWebView, string>(nameof(Cookies), string.Empty);

    public static readonly StyledProperty<string> UserAgentProperty =
        AvaloniaProperty.Register<PlatformWebView, string>(nameof(UserAgent), "115Desktop/1.0");

    /// <summary>
    /// Must be assigned before the control is first attached to a window, because it is read only
    /// once, during initialization.
    /// </summary>
    public static CoreWebView2Environment? PrewarmedWebView2Environment { get; set; }
    private string _currentUrl = string.Empty;
    private bool _isNavigating;
    private string? _pendingNavigationUrl;

    private bool _isShowingLoadingPlaceholder;
    private string? _pendingHtmlContent;

    // Windows WebView2
    private WebView2? _windowsWebView;

    public string Url
    {
        get => GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public string Cookies
    {
        get => GetValue(CookiesProperty);
        set => SetValue(CookiesProperty, value);
    }

    public string UserAgent
    {
        get => GetValue(UserAgentProperty);
        set => SetValue(UserAgentProperty, value);
    }

    public event EventHandler? PageLoadCompleted;

    public PlatformWebView()
    {
        System.Diagnostics.Debug.WriteLine("[PlatformWebView] Constructor called - initializing");

        // Bind to URL property changes
        this.GetObservable(UrlProperty).Subscribe(new AnonymousObserver<string>(url =>
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] URL changed to: {url}");
            // Comparing with _currentUrl drops repeated sets of the same URL. Setting the same
            // value again therefore never reloads, even after the page has navigated elsewhere.
            if (!string.IsNullOrEmpty(url) && url != _currentUrl)
            {
                _currentUrl = url;
                // The navigation is posted rather than called directly, so it runs after the
                // current property change has finished. Before initialization NavigateToUrl
                // returns early, and InitializeWebView2Async picks the URL up from _currentUrl
                // instead.
                Dispatcher.UIThread.Post(() => { NavigateToUrl(url); });
            }
        }));

        this.GetObservable(CookiesProperty).Subscribe(new AnonymousObserver<string>(cookies =>
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Cookies changed (length: {cookies?.Length ?? 0})");
            // Clearing Cookies to an empty string does not remove cookies that were already added.
            // Only non-empty values are written.
            if (!string.IsNullOrEmpty(cookies)) Dispatcher.UIThread.Post(() => { InjectCookies(cookies); });
        }));

        // Handle size changes
        this.AttachedToVisualTree += (_, _) =>
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Attached to visual tree - Bounds: {Bounds.Width}x{Bounds.Height}");
            // Remeasuring at Loaded priority lets the native child size itself once layout has
            // produced real bounds.
            Dispatcher.UIThread.Post(() =>
            {
                InvalidateMeasure();
                InvalidateArrange();
            }, DispatcherPriority.Loaded);
        };

        this.DetachedFromVisualTree += (_, _) =>
        {
            System.Diagnostics.Debug.WriteLine("[PlatformWebView] Detached from visual tree");
        };

        // Listen for property changes
        this.PropertyChanged += (_, e) =>
        {
            if (e.Property.Name == "IsVisible")
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] IsVisible changed to: {IsVisible}");
            else if (e.Property.Name == "Bounds")
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Bounds changed to: {Bounds.Width}x{Bounds.Height}");
        };
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var result = base.MeasureOverride(availableSize);
        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] MeasureOverride - available: {availableSize.Width}x{availableSize.Height}, result: {result.Width}x{result.Height}, Bounds: {Bounds.Width}x{Bounds.Height}");
        return result;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var result = base.ArrangeOverride(finalSize);
        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] ArrangeOverride - final: {finalSize.Width}x{finalSize.Height}, result: {result.Width}x{result.Height}, Bounds: {Bounds.Width}x{Bounds.Height}");
        return result;
    }

    protected override void ArrangeCore(Rect finalRect)
    {
        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] ArrangeCore - finalRect: {finalRect.X},{finalRect.Y},{finalRect.Width}x{finalRect.Height}");
        base.ArrangeCore(finalRect);
        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] After ArrangeCore - Bounds: {Bounds.Width}x{Bounds.Height}");
    }

    /// <summary>
    /// Errors are logged and rethrown so Avalonia sees that native creation failed.
    /// </summary>
    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        try
        {
            // Without WebView2 (PlatformCapabilities.SupportsWebView) an empty native child stands in;
            // such pages open in the system browser (OpenInSystemBrowserWhenShown).
            return PlatformCapabilities.SupportsWebView ? CreateWindowsWebView(parent) : base.CreateNativeControlCore(parent);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Failed to create native web view: {ex}");
            throw;
        }
    }

    /// <summary>
    /// The control's handlers are detached and the control is disposed here. Later calls see a null
    /// _windowsWebView and return early.
    /// </summary>
    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        try
        {
            if (_windowsWebView != null)
            {
                var webView = _windowsWebView;
                _windowsWebView = null;
                webView.NavigationCompleted -= OnNavigationCompleted;
                if (webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                    webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                }
                webView.Dispose();
            }

            base.DestroyNativeControlCore(control);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Error destroying web view: {ex}");
        }
    }

    /// <summary>
    /// Where there is no embedded web view (PlatformCapabilities.SupportsWebView: macOS, Linux),
    /// hides this control (its native child would only show an empty area) and opens Url in the
    /// system browser each time its parent comes into view, reporting the page as loaded. Does
    /// nothing where WebView2 shows the page itself.
    /// </summary>
    public void OpenInSystemBrowserWhenShown()
    {
        if (PlatformCapabilities.SupportsWebView)
            return;

        IsVisible = false;
        var shown = false;
        LayoutUpdated += (_, _) =>
        {
            var visible = (Parent as Visual)?.IsEffectivelyVisible == true;
            if (shown == visible || !(shown = visible) || string.IsNullOrEmpty(Url))
                return;
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open");
                startInfo.ArgumentList.Add(Url);
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Could not open {Url} in the system browser: {ex.Message}");
            }
            PageLoadCompleted?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>
    /// Load HTML content directly into the webview
    /// </summary>
    public void LoadHtmlContent(string htmlContent)
    {
        if (string.IsNullOrEmpty(htmlContent)) return;

        // The content is kept even when it is loaded immediately. It is only cleared after
        // initialization uses it, so content set before initialization wins over Url at that
        // point.
        _pendingHtmlContent = htmlContent;

        if (_windowsWebView?.CoreWebView2 != null)
        {
            System.Diagnostics.Debug.WriteLine("[PlatformWebView] Loading HTML content via NavigateToString");
            _windowsWebView.CoreWebView2.NavigateToString(htmlContent);
        }
    }

    #region Windows Implementation (WebView2)

    private IPlatformHandle CreateWindowsWebView(IPlatformHandle parent)
    {
        try
        {
            // Create WebView2 control
            _windowsWebView = new WebView2
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                DefaultBackgroundColor = System.Drawing.Color.White,
                Visible = false // Initially hidden until initialized
            };

            // Initialize asynchronously without blocking
            _ = InitializeWebView2Async();

            // Avalonia embeds the WinForms control through its raw window handle. Reading Handle
            // here forces the native window to be created.
            return new PlatformHandle(_windowsWebView.Handle, "HWND");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Failed to create WebView2: {ex}");
            throw;
        }
    }

    private async Task InitializeWebView2Async()
    {
        if (_windowsWebView == null) return;

        try
        {
            CoreWebView2Environment environment;

            // Reuse pre-warmed environment if available
            if (PrewarmedWebView2Environment != null)
            {
                environment = PrewarmedWebView2Environment;
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Using PRE-WARMED WebView2 environment");
            }
            else
            {
                // Fallback: Create new environment (first time or if pre-warming failed)
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] No pre-warmed environment found, creating new one...");

                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "lanmeTro",
                    "WebView2");

                environment = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: userDataFolder);
            }

            // CoreWebView2 is null until this completes. NavigateToUrl, InjectCookies,
            // LoadHtmlContent and ExecuteScriptAsync all return early or do nothing before then.
            await _windowsWebView.EnsureCoreWebView2Async(environment);
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: EnsureCoreWebView2Async completed");

            // The control is created hidden and shown only after the core exists, so a blank
            // native window is not displayed during startup.
            _windowsWebView.Visible = true;
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: WebView2 visible. Size: {_windowsWebView.Width}x{_windowsWebView.Height}");

            if (_windowsWebView.CoreWebView2 != null)
            {
                // Configure WebView2
                var settings = _windowsWebView.CoreWebView2.Settings;
                settings.IsStatusBarEnabled = false;
                if (!string.IsNullOrEmpty(UserAgent)) settings.UserAgent = UserAgent;
                settings.AreDefaultContextMenusEnabled = true;
                settings.IsZoomControlEnabled = true;
                settings.AreDevToolsEnabled = true;
                // Must be enabled before any page posts messages, or the page's postMessage calls
                // are never delivered to OnWebMessageReceived.
                settings.IsWebMessageEnabled = true; // Enable WebMessage communication for captcha

                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: Settings configured");

                // Subscribe to WebMessage events
                _windowsWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: WebMessageReceived subscribed");

                // Subscribe to navigation events
                _windowsWebView.NavigationCompleted += OnNavigationCompleted;
                _windowsWebView.CoreWebView2.NavigationStarting += OnNavigationStarting;

                // Check if we have pending HTML content
                if (!string.IsNullOrEmpty(_pendingHtmlContent))
                {
                    System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Loading pending HTML content");
                    _windowsWebView.CoreWebView2.NavigateToString(_pendingHtmlContent);
                    _pendingHtmlContent = null;
                }
                else
                {
                    // Navigate to the URL
                    var urlToNavigate = !string.IsNullOrEmpty(_currentUrl) ? _currentUrl : Url;
                    if (!string.IsNullOrEmpty(urlToNavigate))
                    {
                        // Setting both flags before showing the placeholder keeps a URL change
                        // from jumping ahead of it, and makes the placeholder's completion skip
                        // PageLoadCompleted.
                        _isNavigating = true;
                        // OnNavigationCompleted clears this flag on the next completed navigation,
                        // whether it succeeded or failed. That first completion is taken to be the
                        // placeholder's.
                        _isShowingLoadingPlaceholder = true;
                        _windowsWebView.CoreWebView2.NavigateToString(@"
                            <html><head><style>
                            body{margin:0;background:#fff;display:flex;align-items:center;justify-content:center;height:100vh;font-family:system-ui,-apple-system,sans-serif}
                            .loader{text-align:center;color:#999}
                            .spinner{width:32px;height:32px;border:3px solid #e0e0e0;border-top:3px solid #2196F3;border-radius:50%;animation:spin 1s linear infinite;margin:0 auto 12px}
                            @keyframes spin{to{transform:rotate(360deg)}}
                            </style></head><body><div class='loader'><div class='spinner'></div><div>加载中...</div></div></body></html>");

                        // The placeholder is given a short head start before the real navigation.
                        // _isNavigating was set true above, so it is cleared here first; otherwise
                        // NavigateToUrl would see it and skip the real page.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(50);
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                _isNavigating = false;
                                NavigateToUrl(urlToNavigate);
                            });
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: Failed to initialize WebView2: {ex}");
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            var uri = e.Uri;
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] OnNavigationStarting: {uri}");

            // Detect captcha callback URL - this happens when user completes captcha
            // The callback URL contains the captchaVerifyParam
            if (uri.Contains("/callback") && uri.Contains("captchaVerifyParam"))
            {
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Detected captcha callback URL!");

                // Extract the captchaVerifyParam from the URL
                try
                {
                    var rawUri = new Uri(uri);
                    var query = System.Web.HttpUtility.ParseQueryString(rawUri.Query);
                    var captchaVerifyParam = query["captchaVerifyParam"];

                    // Navigation is only cancelled when the parameter has a non-empty value. A
                    // callback URL without one loads normally.
                    if (!string.IsNullOrEmpty(captchaVerifyParam))
                    {
                        // Cancel the navigation to prevent 404
                        e.Cancel = true;

                        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Extracted captchaVerifyParam from callback URL (length: {captchaVerifyParam.Length})");

                        // Construct the message and trigger WebMessageReceived event
                        var messageJson = JsonSerializer.Serialize(new
                        {
                            type = "captcha_result",
                            success = true,
                            captchaVerifyParam = captchaVerifyParam,
                            timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                        });

                        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Triggering WebMessageReceived with captcha data");
                        // This raises the same event as OnWebMessageReceived, built with the same
                        // field names the page script posts, so the host handles both sources with
                        // one parser. The timestamp is in seconds here but in milliseconds
                        // (Date.now) from the page.
                        WebMessageReceived?.Invoke(this, messageJson);
                    }
                }
                catch (Exception fex)
                {
                    System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Error extracting captchaVerifyParam from URL: {fex}");
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Error in OnNavigationStarting: {ex}");
        }
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Navigation completed. Success: {e.IsSuccess}, Url: {_windowsWebView?.CoreWebView2?.Source}");

            // The handler is async void, so every exception has to be caught inside it. An
            // exception that escapes would be raised on the UI synchronization context.
            if (_windowsWebView?.CoreWebView2 == null) return;

            // A failed navigation ends here; a failed loading placeholder is cleared
            if (!e.IsSuccess)
            {
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Navigation failed with error: {e.WebErrorStatus}. This may be expected for captcha.");

                if (_isShowingLoadingPlaceholder)
                {
                    System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Loading placeholder navigation failed");
                    _isShowingLoadingPlaceholder = false;
                }

                return;
            }

            // Inject JavaScript to handle captcha communication
            if (e.IsSuccess)
            {
                // Inject JavaScript to detect captcha success and send message
                var script = @"
                    (function() {
                        if (window.chrome && window.chrome.webview) {
                            console.log('[PlatformWebView] Injecting captcha bridge...');

                            // Monitor for captcha completion
                            window.addEventListener('message', function(event) {
                                console.log('[PlatformWebView] Received message:', event.data);
                                if (event.data && event.data.type === 'captcha_result') {
                                    window.chrome.webview.postMessage(event.data);
                                }
                            });

                            // Also monitor URL changes for callback
                            if (window.location.href.includes('/callback')) {
                                var params = new URLSearchParams(window.location.search);
                                var captchaVerifyParam = params.get('captchaVerifyParam');
                                if (captchaVerifyParam) {
                                    console.log('[PlatformWebView] Found captcha param in URL:', captchaVerifyParam);
                                    window.chrome.webview.postMessage({
                                        type: 'captcha_result',
                                        success: true,
                                        captchaVerifyParam: captchaVerifyParam,
                                        timestamp: Date.now()
                                    });
                                }
                            }

                            // Intercept Aliyun captcha success callback
                            // This monitors for when the captcha object is created and wraps its success callback
                            console.log('[PlatformWebView] 🔍 Starting captcha object polling...');
                            var pollCount = 0;
                            var checkCaptchaInterval = setInterval(function() {
                                pollCount++;
                                if (pollCount % 10 === 1) { // Log every 5 seconds
                                    console.log('[PlatformWebView] 🔍 Polling attempt ' + pollCount + '...');
                                }

                                if (window.captcha && typeof window.captcha === 'object') {
                                    console.log('[PlatformWebView] ⭐ Found window.captcha object! Attempting to intercept...');
                                    console.log('[PlatformWebView] Captcha object keys:', Object.keys(window.captcha));

                                    // Store the original success callback if it exists
                                    var originalSuccess = window.captcha.success;
                                    console.log('[PlatformWebView] Original success callback type:', typeof originalSuccess);

                                    // Override the success callback
                                    window.captcha.success = function(captchaVerifyParam) {
                                        console.log('[PlatformWebView] 🎉 CAPTCHA SUCCESS CALLBACK TRIGGERED!');
                                        console.log('[PlatformWebView] captchaVerifyParam:', captchaVerifyParam);

                                        // Send the result via WebMessage
                                        try {
                                            window.chrome.webview.postMessage({
                                                type: 'captcha_result',
                                                success: true,
                                                captchaVerifyParam: captchaVerifyParam,
                                                timestamp: Date.now()
                                            });
                                            console.log('[PlatformWebView] ✅ WebMessage sent successfully');
                                        } catch (e) {
                                            console.log('[PlatformWebView] ❌ Error sending WebMessage:', e);
                                        }

                                        // Call the original success callback if it exists
                                        if (typeof originalSuccess === 'function') {
                                            console.log('[PlatformWebView] Calling original success callback');
                                            originalSuccess.call(this, captchaVerifyParam);
                                        }
                                    };

                                    console.log('[PlatformWebView] ✅ Success callback intercepted successfully!');
                                    clearInterval(checkCaptchaInterval);
                                }
                            }, 500); // Check every 500ms

                            // Clean up after 60 seconds
                            setTimeout(function() {
                                console.log('[PlatformWebView] ⏱️ Polling timeout after ' + pollCount + ' attempts');
                                clearInterval(checkCaptchaInterval);
                            }, 60000);

                            console.log('[PlatformWebView] Bridge injected successfully');
                        }
                    })();
                ";

                // The bridge script is injected again on every successful navigation. Its
                // listeners and polling timer belong to the current document, so a fresh copy is
                // needed after each page load.
                await _windowsWebView.CoreWebView2.ExecuteScriptAsync(script);
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] JavaScript bridge injected successfully");

                // Only inject navigation hiding for 115.com pages (not external sites like captcha)
                var url = _windowsWebView.CoreWebView2.Source;
                // This is a substring match on the full source URL. Any URL that contains the
                // domain text anywhere, including in a query, gets the hide script, and any URL
                // containing "captcha" is skipped.
                if (url.Contains("115.com") && !url.Contains("captcha"))
                {
                    await InjectNavigationHideScriptAsync();
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Skip injecting navigation hide for external site: {url}");
                }

                // Only notify parent if this was a real page load, not our loading placeholder
                if (_isShowingLoadingPlaceholder)
                {
                    System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Loading placeholder navigation completed (not notifying parent)");
                    _isShowingLoadingPlaceholder = false;
                    return;
                }

                // Notify parent
                PageLoadCompleted?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: Error in OnNavigationCompleted: {ex}");
        }
    }

    /// <summary>
    /// Handle WebMessage received from JavaScript
    /// </summary>
    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Handle captcha_result messages
            var messageJson = e.WebMessageAsJson;
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Received WebMessage: {messageJson}");

            // Pass to parent via event
            WebMessageReceived?.Invoke(this, messageJson);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Error in OnWebMessageReceived: {ex}");
        }
    }

    /// <summary>
    /// Event raised when WebMessage is received from JavaScript
    /// </summary>
    public event EventHandler<string>? WebMessageReceived;

    /// <summary>
    /// Execute JavaScript in the WebView
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string script)
    {
        if (_windowsWebView?.CoreWebView2 != null)
        {
            try
            {
                var result = await _windowsWebView.CoreWebView2.ExecuteScriptAsync(script);
                // The result is JSON text. A script with no value yields the string "null", not an
                // empty string; an empty string is returned only on error or before
                // initialization.
                return result ?? string.Empty;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Execute script error: {ex}");
                return string.Empty;
            }
        }

        return string.Empty;
    }

    private void NavigateToUrl(string url)
    {
        if (_windowsWebView == null || string.IsNullOrEmpty(url)) return;

        if (_windowsWebView.CoreWebView2 == null)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] WebView2 not initialized yet, cannot navigate");
            return;
        }

        // Prevent multiple simultaneous navigations
        if (_isNavigating)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Already navigating, deferring");
            _pendingNavigationUrl = url;
            return;
        }

        _isNavigating = true;
        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Navigating to: {url}");
        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] CookieManager available: {_windowsWebView.CoreWebView2.CookieManager != null}");

        try
        {
            // Inject cookies before navigation
            if (!string.IsNullOrEmpty(Cookies))
            {
                System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Injecting {Cookies.Length} characters of cookies before navigation");
                var cookieManager = _windowsWebView.CoreWebView2.CookieManager;
                // The string is treated as a "name=value; name=value" header. Each entry is split
                // at its first '=' only, so a value may itself contain '='. Entries without '='
                // are dropped.
                var cookies = Cookies.Split(';');
                foreach (var cookie in cookies)
                {
                    var trimmedCookie = cookie.Trim();
                    if (!string.IsNullOrEmpty(trimmedCookie))
                    {
                        var parts = trimmedCookie.Split('=', 2);
                        if (parts.Length == 2)
                        {
                            var name = parts[0].Trim();
                            var value = parts[1].Trim();
                            // Every cookie is scoped to the leading-dot parent domain with path
                            // "/", so all of its subdomains receive it. Adding a cookie with the
                            // same name, domain and path overwrites the earlier one.
                            var cookieObj = cookieManager.CreateCookie(name, value, ".115.com", "/");
                            cookieManager.AddOrUpdateCookie(cookieObj);
                            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Injected cookie: {name}");
                        }
                    }
                }
            }

            // Navigate immediately - no delays
            _windowsWebView.CoreWebView2.Navigate(url);
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows navigation initiated");

            // Windows: Run the navigation hide script after 100ms
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: Injecting advanced navigation hide...");
                        InjectNavigationHideCSSWindows();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Error injecting navigation hide CSS: {ex}");
                    }
                });
            });

            // Windows: Fallback JavaScript injection after 800ms
            _ = Task.Run(async () =>
            {
                await Task.Delay(800);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: Fallback left navigation hiding...");
                        HideLeftNavigationWindows();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Error hiding left navigation: {ex}");
                    }
                });
            });

            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Navigation initiated to: {url}");

            // Reset navigating flag after a longer delay to allow page to load
            Task.Delay(1000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                _isNavigating = false;
                var pending = _pendingNavigationUrl;
                _pendingNavigationUrl = null;
                if (!string.IsNullOrEmpty(pending)) NavigateToUrl(pending);
            }));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows navigation error: {ex}");
            _isNavigating = false;
        }
    }

    /// <summary>
    /// Uses the same parsing and domain as the pre-navigation path in NavigateToUrl. Both must be
    /// kept in step so cookies set from either path match and overwrite each other.
    /// </summary>
    private void InjectCookies(string cookies)
    {
        if (_windowsWebView == null || string.IsNullOrEmpty(cookies)) return;

        if (_windowsWebView.CoreWebView2 == null) return;

        try
        {
            var cookieManager = _windowsWebView.CoreWebView2.CookieManager;
            var cookieArray = cookies.Split(';');
            foreach (var cookie in cookieArray)
            {
                var trimmedCookie = cookie.Trim();
                if (!string.IsNullOrEmpty(trimmedCookie))
                {
                    var parts = trimmedCookie.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        var name = parts[0].Trim();
                        var value = parts[1].Trim();
                        // Use .115.com domain to allow cookies to be sent to all subdomains
                        var cookieObj = cookieManager.CreateCookie(name, value, ".115.com", "/");
                        cookieManager.AddOrUpdateCookie(cookieObj);
                    }
                }
            }
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Cookies injected successfully");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Inject cookies error: {ex}");
        }
    }

    /// <summary>
    /// The hide script guards itself with a window flag, so repeated calls on the same document do
    /// nothing. A new document runs it again.
    /// </summary>
    private async Task InjectNavigationHideScriptAsync()
    {
        if (_windowsWebView == null || _windowsWebView.CoreWebView2 == null) return;

        try
        {
            // Hiding is repeated through a MutationObserver plus twenty 500 ms timer runs (about
            // 10 s), which catches content rendered after load. The observer is disconnected after
            // 60 s. If document.body is missing, only the timer runs.
            var script = @"
                (function() {
                    if (window.__115NavHideInjected) return;
                    window.__115NavHideInjected = true;
                    function hide() {
                        var n = 0;
                        document.querySelectorAll('aside').forEach(function(a) {
                            var t = a.textContent || '';
                            if (t.indexOf('\u5b58\u50a8') >= 0 && t.indexOf('\u793e\u4ea4') >= 0 && t.indexOf('\u751f\u6d3b') >= 0) {
                                a.style.display = 'none'; n++;
                            }
                        });
                        document.querySelectorAll('a,span').forEach(function(e) {
                            var t = (e.textContent || '').trim();
                            if (t === '\u5207\u6362\u65e7\u7248' || t === '\u65e7\u7248') {
                                e.style.display = 'none'; n++;
                            }
                        });
                        document.querySelectorAll('button.bg-blue-50').forEach(function(e) {
                            var t = (e.textContent || '').trim();
                            if (t.indexOf('\u8bbe\u7f6e') >= 0) {
                                e.style.display = 'none'; n++;
                            }
                        });
                        document.querySelectorAll('.px-4.py-2 button').forEach(function(e) {
                            var t = (e.textContent || '').trim();
                            if (t.indexOf('\u8bbe\u7f6e') >= 0) {
                                e.style.display = 'none'; n++;
                            }
                        });
                        document.querySelectorAll('button').forEach(function(e) {
                            var t = (e.textContent || '').trim();
                            if (t.indexOf('\u8bbe\u7f6e') >= 0 && e.classList.contains('w-full')) {
                                e.style.display = 'none'; n++;
                            }
                        });
                        return n;
                    }
                    hide();
                    var ob = new MutationObserver(function(m) { hide(); });
                    if (document.body) ob.observe(document.body, { childList: true, subtree: true });
                    var c = 0;
                    var iv = setInterval(function() { c++; hide(); if (c >= 20) clearInterval(iv); }, 500);
                    setTimeout(function() { ob.disconnect(); }, 60000);
                })();
            ";

            await _windowsWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Error injecting navigation hide script: {ex}");
        }
    }

    private async void InjectNavigationHideCSSWindows()
    {
        if (_windowsWebView == null || _windowsWebView.CoreWebView2 == null) return;

        try
        {
            // Only logs to the page console
            var script = @"
                (function() {
                    console.log('[lanmeTro] CSS ready');
                })();
            ";

            await _windowsWebView.CoreWebView2.ExecuteScriptAsync(script);
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: CSS navigation hide script completed");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: Error injecting CSS navigation hide: {ex}");
        }
    }

    private async void HideLeftNavigationWindows()
    {
        if (_windowsWebView == null || _windowsWebView.CoreWebView2 == null) return;

        try
        {
            // Only logs to the page console
            var script = @"
                (function() {
                    console.log('[lanmeTro] HideLeftNavigation called');
                })();
            ";

            await _windowsWebView.CoreWebView2.ExecuteScriptAsync(script);
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: Fallback left navigation hiding completed");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PlatformWebView] Windows: Error hiding left navigation: {ex}");
        }
    }

    #endregion
}
