using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Talrovik.ViewModels;
using Talrovik.Services;
using System;
using System.Threading.Tasks;

namespace Talrovik.Views;

public partial class CaptchaWindow : Window
{
    /// <summary>
    /// This stays null when resolving the service throws, so the window can still be constructed
    /// without it.
    /// </summary>
    private readonly ICaptchaServerService? _captchaServerService;
    private bool _resultSet = false;

    /// <summary>
    /// This is null whenever DataContext is unset or of another type, so every handler checks it
    /// before use.
    /// </summary>
    private CaptchaViewModel? ViewModel => DataContext as CaptchaViewModel;

    public CaptchaWindow()
    {
        InitializeComponent();

        try
        {
            _captchaServerService = App.GetService<ICaptchaServerService>();
        }
        catch
        {
            _captchaServerService = null;
        }

        Loaded += OnLoaded;
        Closing += CaptchaWindow_Closing;
        DataContextChanged += CaptchaWindow_DataContextChanged;
    }

    /// <summary>
    /// Monitoring may start from here or from OnLoaded, whichever sees a CaptchaViewModel first.
    /// When both see one, two monitors await the same result and each may call Close.
    /// </summary>
    private void CaptchaWindow_DataContextChanged(object? sender, EventArgs e)
    {
        if (ViewModel != null)
        {
            // 当 ViewModel 可用时启动监听（避免 Loaded 事件过早触发时 ViewModel 为 null）
            MonitorCaptchaResultAsync();
        }
    }
    
    /// <summary>
    /// The task is not awaited by its callers. Any exception is caught and written to debug output,
    /// so a failed wait leaves the window open instead of crashing.
    /// </summary>
    private async Task MonitorCaptchaResultAsync()
    {
        if (ViewModel == null) return;

        try
        {
            await ViewModel.WaitForResultAsync();
            // Mark the result as set before closing, so the Closing handler does not report a
            // cancellation.
            _resultSet = true;
            // 确保在 UI 线程关闭窗口
            await Dispatcher.UIThread.InvokeAsync(() => Close());
        }
        catch (Exception ex)
        {
            // 记录异常但不影响窗口关闭
            System.Diagnostics.Debug.WriteLine($"等待验证码结果失败: {ex.Message}");
        }
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // If the DataContext is not yet a CaptchaViewModel at load time, WebView setup is skipped
        // entirely. Only monitoring starts later, from DataContextChanged.
        if (ViewModel == null) return;

        // 监听ViewModel结果（不等待）
        MonitorCaptchaResultAsync();

        // 初始化 WebView（没有 WebView 的平台在系统浏览器中打开验证码）
        if (PlatformCapabilities.SupportsWebView)
        {
            await InitializeWindowsWebView();
        }
        else
        {
            ShowBrowserFallback();
        }
        
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// After 8000 ms (8 seconds), this runs the same extraction as the button, marshalled onto the
    /// UI thread. Any exception is only written to debug output.
    /// </summary>
    private async Task AutoCompleteAfterDelayAsync()
    {
        try
        {
            // 等待8秒让用户有时间操作验证码
            await Task.Delay(8000);

            // 确保在UI线程执行
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                OnCompleteClicked(null!, null!);
            });
        }
        catch (Exception ex)
        {
            // 记录异常
            System.Diagnostics.Debug.WriteLine($"自动完成验证码失败: {ex.Message}");
        }
    }
    /// <summary>
    /// UseShellExecute set to true lets the OS open the URL in the default browser. Either way,
    /// IsLoading ends up false, so the loading overlay does not stay over the error.
    /// </summary>
    private void ShowBrowserFallback()
    {
        if (ViewModel == null) return;

        // 启动回调服务器
        ViewModel.StartLocalCallbackServer();

        // 打开浏览器
        var captchaUrl = ViewModel.CaptchaUrl;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = captchaUrl,
                UseShellExecute = true
            });

            // 清除错误信息，显示浏览器打开的提示
            ViewModel.ErrorMessage = null;
            ViewModel.IsLoading = false;
        }
        catch (Exception ex)
        {
            ViewModel.ErrorMessage = $"无法打开浏览器: {ex.Message}";
            ViewModel.IsLoading = false;
        }
    }

    /// <summary>
    /// The callback server starts before the WebView is used, so it is available alongside the
    /// WebView's message channel.
    /// </summary>
    private async Task InitializeWindowsWebView()
    {
        try
        {
            UpdateDebugInfo("开始初始化 Windows WebView...");

            if (ViewModel == null)
            {
                UpdateDebugInfo("错误: ViewModel 为 null");
                return;
            }

            UpdateDebugInfo($"ViewModel URL: {ViewModel.CaptchaUrl}");

            // 启动本地回调服务器(保留作为备用)
            ViewModel.StartLocalCallbackServer();
            UpdateDebugInfo("回调服务器已启动 (端口11515)");

            // 隐藏加载状态
            ViewModel.IsLoading = false;

            UpdateDebugInfo("✅ Windows WebView 初始化完成");

            // 订阅 WebView 消息事件
            var webView = this.FindControl<Talrovik.Controls.PlatformWebView>("CaptchaWebView");
            // Without this subscription the page's messages are never handled. In that case only
            // the button or the URL-based extraction can complete the captcha.
            if (webView != null)
            {
                webView.WebMessageReceived += OnWebViewMessageReceived;
                UpdateDebugInfo("已订阅 WebView 消息事件");
            }
            else
            {
                UpdateDebugInfo("⚠️ 警告: 未找到 WebView 控件");
            }

            // 等待 WebView 加载完成
            await Task.Delay(2000);

            // 检查 WebView 可见性和大小
            UpdateDebugInfo($"WebView IsVisible: {webView?.IsVisible}, Bounds: {webView?.Bounds}");
        }
        catch (Exception ex)
        {
            UpdateDebugInfo($"❌ 错误: {ex.Message}");
            // ViewModel can be null here only if the exception came before the null check above.
            if (ViewModel != null)
            {
                ViewModel.ErrorMessage = $"WebView初始化失败: {ex.Message}";
                ViewModel.IsLoading = false;
            }
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// This is async void, so any exception that escapes would go unobserved; the whole body is
    /// wrapped in try/catch for that reason. The raw message goes straight to the view model.
    /// Whether to close depends only on IsSuccess after that call.
    /// </summary>
    private async void OnWebViewMessageReceived(object? sender, string message)
    {
        try
        {
            UpdateDebugInfo("收到 WebView 消息，正在验证...");

            if (ViewModel == null) return;

            // 验证验证码结果
            ViewModel.HandleCaptchaResult(message);
            
            // 如果验证成功，自动关闭窗口
            if (ViewModel.IsSuccess)
            {
                UpdateDebugInfo("✅ 验证成功，正在发送短信...");
                // Set this before the delay so that a close triggered elsewhere during the 150 ms
                // is not treated as a cancel.
                _resultSet = true;

                // 短暂延迟让用户看到成功消息
                await Task.Delay(150);

                // 关闭窗口
                await Dispatcher.UIThread.InvokeAsync(() => Close());
            }
            else
            {
                UpdateDebugInfo("⚠️ 验证失败，请重试");
            }
        }
        catch (Exception ex)
        {
            UpdateDebugInfo($"❌ 处理消息失败: {ex.Message}");
        }
    }

    /// <summary>
    /// The update is posted to the UI thread, so it is callable from any thread. Each call replaces
    /// the text, so only the latest message is shown, stamped with local HH:mm:ss.
    /// </summary>
    private void UpdateDebugInfo(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var debugInfo = this.FindControl<TextBlock>("DebugInfo");
            if (debugInfo != null)
            {
                debugInfo.Text = $"[{DateTime.Now:HH:mm:ss}] {message}";
            }
        });
    }
    
    /// <summary>
    /// The button handler and AutoCompleteAfterDelayAsync both call this. It ignores sender and e,
    /// so passing null for them is allowed. It reads the verify parameter from the page and, if it
    /// finds a non-empty one, forwards it and closes. Otherwise it leaves the window open with an
    /// error message.
    /// </summary>
    private async void OnCompleteClicked(object? sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;

        var webView = this.FindControl<Talrovik.Controls.PlatformWebView>("CaptchaWebView");
        if (webView != null)
        {
            try
            {
                // 更新调试信息
                UpdateDebugInfo("正在提取验证参数...");

                // 使用 JavaScript 从页面提取验证参数
                // 阿里云验证码会在验证成功后跳转并附加 captchaVerifyParam 参数
                var script = @"
                        (function() {
                            var url = window.location.href;
                            console.log('[CaptchaWindow] Current URL:', url);

                            // 方法1: 检查URL参数
                            if (url.includes('/callback') || url.includes('captchaVerifyParam')) {
                                var params = new URLSearchParams(window.location.search);
                                var captchaParam = params.get('captchaVerifyParam');
                                console.log('[CaptchaWindow] Found captchaVerifyParam in URL:', captchaParam);
                                return JSON.stringify({source: 'url', param: captchaParam});
                            }

                            // 方法2: 检查阿里云NC验证码对象 (Aliyun NoCaptcha)
                            // 尝试从 window.captcha 对象获取验证结果
                            if (typeof window.captcha !== 'undefined' && window.captcha) {
                                console.log('[CaptchaWindow] Found window.captcha object');

                                // 尝试调用 getValidate() 方法获取验证参数
                                if (typeof window.captcha.getValidate === 'function') {
                                    try {
                                        var validateData = window.captcha.getValidate();
                                        console.log('[CaptchaWindow] captcha.getValidate() result:', validateData);

                                        if (validateData) {
                                            // Aliyun NC 返回格式: {sessionId, sig, token, scene}
                                            var verifyParam = JSON.stringify(validateData);
                                            console.log('[CaptchaWindow] Extracted from captcha.getValidate():', verifyParam);
                                            return JSON.stringify({source: 'captcha_getValidate', param: verifyParam});
                                        }
                                    } catch (e) {
                                        console.log('[CaptchaWindow] Error calling captcha.getValidate():', e.message);
                                    }
                                }

                                // 检查 captcha._data 属性
                                if (window.captcha._data) {
                                    console.log('[CaptchaWindow] Found captcha._data:', window.captcha._data);
                                    var verifyParam = JSON.stringify(window.captcha._data);
                                    return JSON.stringify({source: 'captcha_data', param: verifyParam});
                                }

                                // 检查 captcha.data 属性
                                if (window.captcha.data) {
                                    console.log('[CaptchaWindow] Found captcha.data:', window.captcha.data);
                                    var verifyParam = JSON.stringify(window.captcha.data);
                                    return JSON.stringify({source: 'captcha_data_field', param: verifyParam});
                                }
                            }

                            // 方法3: 检查 window.nc 对象 (另一个常见的阿里云NC变量)
                            if (typeof window.nc !== 'undefined' && window.nc) {
                                console.log('[CaptchaWindow] Found window.nc object');

                                if (typeof window.nc.getValidate === 'function') {
                                    try {
                                        var ncValidateData = window.nc.getValidate();
                                        console.log('[CaptchaWindow] nc.getValidate() result:', ncValidateData);

                                        if (ncValidateData) {
                                            var verifyParam = JSON.stringify(ncValidateData);
                                            return JSON.stringify({source: 'nc_getValidate', param: verifyParam});
                                        }
                                    } catch (e) {
                                        console.log('[CaptchaWindow] Error calling nc.getValidate():', e.message);
                                    }
                                }
                            }

                            // 方法4: 检查页面中的隐藏字段
                            var hiddenInput = document.querySelector('input[name=""captcha_verify_param""]') ||
                                            document.querySelector('input[id=""captcha_verify_param""]');
                            if (hiddenInput && hiddenInput.value) {
                                console.log('[CaptchaWindow] Found in hidden input:', hiddenInput.value);
                                return JSON.stringify({source: 'hidden_input', param: hiddenInput.value});
                            }

                            // 方法5: 检查window对象中的变量
                            if (window.captchaVerifyParam) {
                                console.log('[CaptchaWindow] Found in window.captchaVerifyParam:', window.captchaVerifyParam);
                                return JSON.stringify({source: 'window', param: window.captchaVerifyParam});
                            }

                            // 方法6: 检查localStorage
                            var storedParam = localStorage.getItem('captchaVerifyParam') ||
                                            localStorage.getItem('captcha_verify_param');
                            if (storedParam) {
                                console.log('[CaptchaWindow] Found in localStorage:', storedParam);
                                return JSON.stringify({source: 'localStorage', param: storedParam});
                            }

                            // 返回调试信息
                            console.log('[CaptchaWindow] No captcha param found. URL:', url);
                            console.log('[CaptchaWindow] Document title:', document.title);
                            console.log('[CaptchaWindow] Available inputs:', document.querySelectorAll('input').length);

                            // 检查iframe
                            var iframes = document.querySelectorAll('iframe');
                            var iframeInfo = [];
                            for (var i = 0; i < iframes.length; i++) {
                                try {
                                    var iframe = iframes[i];
                                    iframeInfo.push({
                                        id: iframe.id || 'unnamed',
                                        src: iframe.src || 'about:blank',
                                        accessible: false // Cannot access due to same-origin policy
                                    });
                                } catch (e) {
                                    iframeInfo.push({error: e.message});
                                }
                            }

                            // 检查页面结构 - 限制在3000字符以避免JSON截断
                            var bodyHTML = document.body ? document.body.innerHTML.substring(0, 3000) : 'no body';

                            // 检查 window 对象中的所有 captcha 相关属性
                            var windowCaptchaKeys = [];
                            for (var key in window) {
                                if (key.toLowerCase().includes('captcha') || key.toLowerCase().includes('nc')) {
                                    var valuePreview = '';
                                    if (typeof window[key] === 'object' && window[key] !== null) {
                                        // 对于对象，只显示前5个键
                                        var keys = Object.keys(window[key]).slice(0, 5);
                                        valuePreview = keys.join(', ') + (Object.keys(window[key]).length > 5 ? '...' : '');
                                    } else {
                                        valuePreview = String(window[key]).substring(0, 50);
                                    }
                                    windowCaptchaKeys.push({
                                        key: key,
                                        type: typeof window[key],
                                        value: valuePreview
                                    });
                                }
                            }

                            return JSON.stringify({
                                source: 'debug',
                                url: url,
                                title: document.title,
                                inputCount: document.querySelectorAll('input').length,
                                iframeCount: iframes.length,
                                iframes: iframeInfo,
                                bodyHTML: bodyHTML,
                                windowCaptchaKeys: windowCaptchaKeys,
                                hasCaptchaObject: typeof window.captcha !== 'undefined',
                                hasNcObject: typeof window.nc !== 'undefined',
                                captchaType: typeof window.captcha,
                                ncType: typeof window.nc
                            });
                        })();
                    ";

                // The script tries its sources in a fixed order and returns the first hit: URL,
                // captcha.getValidate(), captcha._data, captcha.data, nc.getValidate(), a hidden
                // input, window.captchaVerifyParam, then localStorage. Reordering it changes which
                // value wins when several are present. If none is found, it returns a "debug"
                // object instead.
                var result = await webView.ExecuteScriptAsync(script);

                string? captchaParam = null;

                // 解析JSON结果
                if (!string.IsNullOrEmpty(result) && result != "null")
                {
                    try
                    {
                        // ExecuteScriptAsync hands back the script's return value as a
                        // JSON-encoded string, so the JSON the script built is wrapped in quotes
                        // with its inner quotes escaped. Trimming the outer quotes and turning \"
                        // back into " yields the object itself. For example,
                        // "{\"source\":\"url\",\"param\":\"abc\"}" becomes
                        // {"source":"url","param":"abc"}. Only \" is unescaped here, so other
                        // escape sequences pass to the parser as they are.
                        var doc = System.Text.Json.JsonDocument.Parse(result.Trim('"').Replace("\\\"", "\""));
                        var source = doc.RootElement.GetProperty("source").GetString();

                        // A debug result carries no param, so captchaParam stays null and the code
                        // below shows the "not found" error. This branch only logs diagnostics.
                        if (source == "debug")
                        {
                            // 调试信息
                            var url = doc.RootElement.GetProperty("url").GetString();
                            var title = doc.RootElement.GetProperty("title").GetString();
                            var inputCount = doc.RootElement.GetProperty("inputCount").GetInt32();
                            var iframeCount = doc.RootElement.GetProperty("iframeCount").GetInt32();
                            var hasCaptchaObject = doc.RootElement.GetProperty("hasCaptchaObject").GetBoolean();
                            var hasNcObject = doc.RootElement.GetProperty("hasNcObject").GetBoolean();
                            var captchaType = doc.RootElement.GetProperty("captchaType").GetString();
                            var ncType = doc.RootElement.GetProperty("ncType").GetString();

                            // 输出诊断信息到控制台
                            System.Diagnostics.Debug.WriteLine($"验证码诊断信息:\nURL: {url}\nTitle: {title}\nInputs: {inputCount}\nIframes: {iframeCount}\nhasCaptchaObject: {hasCaptchaObject}\nhasNcObject: {hasNcObject}\ncaptchaType: {captchaType}\nncType: {ncType}");

                            // 检查 window 对象中的相关字段
                            if (doc.RootElement.TryGetProperty("windowCaptchaKeys", out var windowCaptchaKeys))
                            {
                                int capturedKeyCount = 0;
                                foreach (var item in windowCaptchaKeys.EnumerateArray())
                                {
                                    if (item.TryGetProperty("key", out var key) &&
                                        item.TryGetProperty("type", out var type))
                                    {
                                        item.TryGetProperty("value", out var value);
                                        System.Diagnostics.Debug.WriteLine($"  - {key.GetString()}: {type.GetString()}");
                                    }
                                    capturedKeyCount++;
                                }
                            }

                            // 检查 iframe 信息
                            if (doc.RootElement.TryGetProperty("iframes", out var iframes))
                            {
                                int iframeIndex = 0;
                                foreach (var iframe in iframes.EnumerateArray())
                                {
                                    if (iframe.TryGetProperty("id", out var id) &&
                                        iframe.TryGetProperty("src", out var src))
                                    {
                                        System.Diagnostics.Debug.WriteLine($"  Iframe {iframeIndex}: id={id.GetString()}, src={src.GetString()}");
                                    }
                                    iframeIndex++;
                                }
                            }

                            // 检查页面HTML内容
                            if (doc.RootElement.TryGetProperty("bodyHTML", out var bodyHTML))
                            {
                                var html = bodyHTML.GetString() ?? "";
                                var htmlLength = html.Length;
                                System.Diagnostics.Debug.WriteLine($"页面HTML长度: {htmlLength} 字符");
                            }

                            UpdateDebugInfo($"调试: captcha={hasCaptchaObject}, nc={hasNcObject}, type={captchaType}");
                        }
                        else
                        {
                            // The script can return a JSON null param, for example when the URL
                            // contains the marker but has no captchaVerifyParam query value.
                            // GetString then gives null, and the not-found branch below handles
                            // it.
                            captchaParam = doc.RootElement.GetProperty("param").GetString();

                            switch (source)
                            {
                                case "captcha_getValidate":
                                    UpdateDebugInfo("✅ 从 captcha.getValidate() 提取到验证参数");
                                    break;
                                case "captcha_data":
                                    UpdateDebugInfo("✅ 从 captcha._data 提取到验证参数");
                                    break;
                                case "captcha_data_field":
                                    UpdateDebugInfo("✅ 从 captcha.data 提取到验证参数");
                                    break;
                                case "nc_getValidate":
                                    UpdateDebugInfo("✅ 从 nc.getValidate() 提取到验证参数");
                                    break;
                                case "url":
                                    UpdateDebugInfo("✅ 从 URL 提取到验证参数");
                                    break;
                                case "hidden_input":
                                    UpdateDebugInfo("✅ 从隐藏字段提取到验证参数");
                                    break;
                                case "window":
                                    UpdateDebugInfo("✅ 从 window 变量提取到验证参数");
                                    break;
                                case "localStorage":
                                    UpdateDebugInfo("✅ 从 localStorage 提取到验证参数");
                                    break;
                                default:
                                    UpdateDebugInfo($"✅ 从 {source} 提取到验证参数");
                                    break;
                            }
                        }
                    }
                    catch (Exception parseEx)
                    {
                        // JSON解析错误，忽略
                    }
                }

                // The view model receives a payload in the same shape the page posts: type
                // "captcha_result" with success true. The timestamp is in Unix seconds, for
                // example 1700000000 and not milliseconds.
                if (!string.IsNullOrEmpty(captchaParam))
                {
                    UpdateDebugInfo("✅ 提取到验证参数");

                    // 构建验证结果JSON
                    var resultJson = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        type = "captcha_result",
                        success = true,
                        param = captchaParam,
                        timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        message = "验证参数已提取"
                    });

                    // 处理验证结果
                    ViewModel!.HandleCaptchaResult(resultJson);

                    // 关闭窗口
                    Close();
                    return;
                }
                else
                {
                    UpdateDebugInfo("⚠️ URL中未找到验证参数");
                    // ViewModel was checked for null at the top of this method, so the
                    // null-forgiving operator holds here.
                    ViewModel!.ErrorMessage = "未找到验证参数,请确保已完成滑动验证";
                }
            }
            catch (Exception ex)
            {
                UpdateDebugInfo($"❌ 提取失败: {ex.Message}");
            }
        }
        else
        {
            // WebView不存在
            if (ViewModel != null)
            {
                ViewModel.ErrorMessage = "无法自动提取验证参数。请完成滑动验证后,页面应该会自动跳转。";
            }
        }
        
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// This handler runs on every close, whether it comes from success, from the cancel path or
    /// from the title bar. The success paths set _resultSet before calling Close, so a close after
    /// success never overwrites the result with null. Setting _resultSet here also keeps
    /// SetResult(null) to a single call if Closing is raised again.
    /// </summary>
    private void CaptchaWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // 如果没有手动设置结果，取消验证
        if (!_resultSet && ViewModel != null && !ViewModel.IsSuccess)
        {
            _resultSet = true;
            ViewModel.SetResult(null);
        }

        // 清理资源（包括停止回调服务器）
        ViewModel?.Cleanup();
    }
}
