/*
 * Probes which features the current OS, CPU architecture and native libraries allow, and exposes
 * the results as static flags plus user-facing reasons for disabled features. Initialize runs the
 * detectors in a fixed order. Platform info comes first because the upload and audio messages use
 * PlatformName and IsARM64. Upload depends on EC115TokenHelper.Initialize, audio on Windows or a
 * working LibVLC, video on LibVLC alone, and WebView and native clipboard monitoring on Windows
 * only. GetFeatureWarning maps a feature name to the stored reason.
 */
using System;
using System.Runtime.InteropServices;
using Talrovik.Helpers;

namespace Talrovik.Services;

/// <summary>
/// 平台能力检测服务
/// 检测当前运行平台支持的功能，提供友好的降级提示
/// </summary>
public static class PlatformCapabilities
{
    /// <summary>
    /// Set only after every detector returns. If an exception escapes during detection, it stays
    /// false and a later Initialize call runs all detectors again.
    /// </summary>
    private static bool _initialized = false;

    /// <summary>
    /// 当前平台名称
    /// </summary>
    public static string PlatformName { get; private set; } = "Unknown";

    /// <summary>
    /// 当前平台架构
    /// </summary>
    public static string Architecture { get; private set; } = "Unknown";

    /// <summary>
    /// 是否支持上传功能（需要EC115库）
    /// </summary>
    public static bool SupportsUpload { get; private set; }

    /// <summary>
    /// 是否支持音频播放
    /// </summary>
    public static bool SupportsAudioPlayback { get; private set; }

    /// <summary>
    /// 是否支持视频播放
    /// </summary>
    public static bool SupportsVideoPlayback { get; private set; }

    /// <summary>
    /// 是否支持WebView（QR扫码）
    /// </summary>
    public static bool SupportsWebView { get; private set; }

    /// <summary>
    /// 是否支持原生剪贴板监控
    /// </summary>
    public static bool SupportsNativeClipboardMonitoring { get; private set; }

    /// <summary>
    /// 是否为ARM64架构
    /// </summary>
    public static bool IsARM64 { get; private set; }

    /// <summary>
    /// 上传功能不可用的原因描述
    /// </summary>
    public static string? UploadDisabledReason { get; private set; }

    /// <summary>
    /// 音频播放不可用的原因描述
    /// </summary>
    public static string? AudioDisabledReason { get; private set; }

    /// <summary>
    /// 视频播放不可用的原因描述
    /// </summary>
    public static string? VideoDisabledReason { get; private set; }

    /// <summary>
    /// 初始化平台能力检测
    /// 应该在应用启动时调用一次
    /// </summary>
    public static void Initialize()
    {
        // Once a run has completed, later calls return at once and keep the first results.
        if (_initialized)
            return;

        try
        {
            LogHelper.LogInfo("开始检测平台能力...");

            // 检测平台和架构
            DetectPlatformInfo();

            // 检测各项功能能力
            DetectUploadCapability();
            // The upload detector and the LibVLC probe catch their own failures, so one missing
            // library does not stop the remaining checks.
            DetectAudioCapability();
            DetectVideoCapability();
            DetectWebViewCapability();
            DetectClipboardCapability();

            _initialized = true;

            // 输出能力报告
            PrintCapabilityReport();
        }
        catch (Exception ex)
        {
            // On failure the flags keep whatever values were set before the exception, and
            // _initialized stays false.
            LogHelper.LogError("平台能力检测失败", ex);
        }
    }
    
    /// <summary>
    /// 检测平台基本信息
    /// </summary>
    private static void DetectPlatformInfo()
    {
        // 检测操作系统
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            PlatformName = "Windows";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            PlatformName = "macOS";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Any other operating system keeps the default name Unknown.
            PlatformName = "Linux";
        }
        
        // 检测架构
        Architecture = RuntimeInformation.ProcessArchitecture.ToString();
        // Compared as an enum, while Architecture holds its ToString form, such as Arm64 or X64.
        IsARM64 = RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64;
        
        LogHelper.LogInfo($"平台: {PlatformName} {Architecture}");
    }
    
    /// <summary>
    /// 检测上传能力（EC115加密库）
    /// </summary>
    private static void DetectUploadCapability()
    {
        try
        {
            // 尝试加载EC115库
            bool ec115Loaded = EC115TokenHelper.Initialize();

            // The flag mirrors whether the native library initialised; the reason text below only
            // explains which case failed.
            SupportsUpload = ec115Loaded;

            if (!SupportsUpload)
            {

                // ARM64 gets its own message; any other architecture is told that the library
                // failed to load.
                if (IsARM64)
                {
                    UploadDisabledReason =
                        $"当前平台 {PlatformName} ARM64 缺少加密库支持。\n" +
                        "上传功能暂时不可用，下载和文件管理功能正常。\n" +
                        "我们正在适配 ARM64 平台，敬请期待。";
                }
                else
                {
                    UploadDisabledReason =
                        "加密库加载失败，上传功能不可用。\n" +
                        "请检查应用完整性或重新安装。";
                }

                LogHelper.LogWarning($"上传功能不可用: {UploadDisabledReason}");
            }
            else
            {
                LogHelper.LogInfo("✅ 上传功能可用 (EC115库加载成功)");
            }
        }
        catch (Exception ex)
        {
            // An exception from the library initialiser is treated like a load failure, and its
            // message becomes the reason.
            SupportsUpload = false;
            UploadDisabledReason = $"加密库初始化异常: {ex.Message}";
            LogHelper.LogError("检测上传能力时出错", ex);
        }
    }
    
    /// <summary>
    /// 检测音频播放能力
    /// </summary>
    private static void DetectAudioCapability()
    {
        // Windows 平台使用 NAudio
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windows is marked audio-capable without probing anything, so LibVLC availability
            // does not affect audio there.
            SupportsAudioPlayback = true;
            LogHelper.LogInfo("✅ 音频播放可用 (NAudio)");
            return;
        }
        
        // 非 Windows 平台检测 LibVLC
        SupportsAudioPlayback = CheckLibVLCAvailable();
        
        // On other platforms the result comes from CheckLibVLCAvailable. DetectVideoCapability
        // calls it again, so LibVLC is instantiated up to twice per Initialize.
        if (SupportsAudioPlayback)
        {
            LogHelper.LogInfo("✅ 音频播放可用 (LibVLC)");
        }
        else
        {
            AudioDisabledReason =
                $"{PlatformName} 平台暂不支持内置音频播放。\n" +
                "您可以使用系统默认播放器打开音频文件。";
            
            LogHelper.LogWarning($"音频播放不可用: {AudioDisabledReason}");
        }
    }
    
    /// <summary>
    /// 检测视频播放能力
    /// </summary>
    private static void DetectVideoCapability()
    {
        // 目前视频播放仅支持 LibVLC
        SupportsVideoPlayback = CheckLibVLCAvailable();
        
        // Video relies on the LibVLC probe on every OS, so on Windows audio can be available while
        // video is not.
        if (SupportsVideoPlayback)
        {
            LogHelper.LogInfo("✅ 视频播放可用 (LibVLC)");
        }
        else
        {
            VideoDisabledReason =
                "LibVLC 库未找到，视频播放不可用。\n" +
                "您可以使用系统默认播放器打开视频文件。";
            
            LogHelper.LogWarning($"视频播放不可用: {VideoDisabledReason}");
        }
    }
    
    /// <summary>
    /// 检测 WebView 能力
    /// </summary>
    private static void DetectWebViewCapability()
    {
        // WebView2 主要支持Windows
        // macOS 和 Linux 使用系统默认浏览器
        SupportsWebView = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        
        // Decided by the OS check alone; no WebView runtime is probed.
        if (SupportsWebView)
        {
            LogHelper.LogInfo("✅ WebView 可用 (WebView2)");
        }
        else
        {
            LogHelper.LogInfo($"⚠️  WebView 不可用 ({PlatformName} 平台使用外部浏览器)");
        }
    }
    
    /// <summary>
    /// 检测剪贴板监控能力
    /// </summary>
    private static void DetectClipboardCapability()
    {
        // Windows 有原生的剪贴板消息
        // 其他平台需要轮询
        SupportsNativeClipboardMonitoring = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        
        if (SupportsNativeClipboardMonitoring)
        {
            LogHelper.LogInfo("✅ 原生剪贴板监控可用");
        }
        else
        {
            LogHelper.LogInfo($"⚠️  {PlatformName} 平台使用轮询方式监控剪贴板");
        }
    }
    
    /// <summary>
    /// 检查 LibVLC 是否可用
    /// </summary>
    private static bool CheckLibVLCAvailable()
    {
        try
        {
            // 尝试创建 LibVLC 实例
            // 如果库存在但有问题，这里会抛出异常
            using var libVLC = new LibVLCSharp.Shared.LibVLC();
            // Constructing and disposing one LibVLC instance is the whole test; any exception
            // while doing so counts as unavailable.
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.LogWarning($"LibVLC 检测失败: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// 输出平台能力报告
    /// </summary>
    private static void PrintCapabilityReport()
    {

    }
    
    /// <summary>
    /// 获取状态图标
    /// </summary>
    private static string GetStatusIcon(bool isSupported)
    {
        // Maps a capability flag to a labelled status string.
        return isSupported ? "✅ 可用" : "❌ 不可用";
    }
    
    /// <summary>
    /// 获取简化的功能警告消息
    /// </summary>
    public static string? GetFeatureWarning(string feature)
    {
        // Matching is case-insensitive through ToLower, so Upload and UPLOAD both return
        // UploadDisabledReason. The result is null for unknown names, for available features
        // because reasons are only set on failure, and before Initialize has run.
        return feature.ToLower() switch
        {
            "upload" => UploadDisabledReason,
            "audio" => AudioDisabledReason,
            "video" => VideoDisabledReason,
            _ => null
        };
    }
}
