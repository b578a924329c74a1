/*
 * Backs an about screen. The constructor fills observable version fields from the executing
 * assembly, the runtime and the Avalonia assembly, and falls back to fixed strings if any lookup
 * throws. Three commands open web pages through the system shell and ignore any failure. An async
 * command asks the web API for a version, compares it with Version and writes the outcome to
 * UpdateStatus, which the view picks up through the generated change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Talrovik.Helpers;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class AboutViewModel : ObservableObject
{
    [ObservableProperty]
    private string _appName = "115生活";
    
    [ObservableProperty]
    private string _version = "";
    
    [ObservableProperty]
    private string _buildDate = "";
    
    [ObservableProperty]
    private string _dotnetVersion = "";
    
    [ObservableProperty]
    private string _avaloniaVersion = "";
    
    [ObservableProperty]
    private string _copyright = "Copyright © 2025 lifeportal.example";
    
    [ObservableProperty]
    private string _description = "115生活_数字生活平台";

    public AboutViewModel()
    {
        // Runs synchronously, so the generated properties already hold values when bindings first
        // read them.
        LoadVersionInfo();
    }

    private void LoadVersionInfo()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName();
            
            // The assembly version can be null, in which case the fixed string is shown instead.
            Version = assemblyName.Version?.ToString() ?? "32.2.6.0";
            BuildDate = DateTime.Now.ToString("yyyy-MM-dd");
            DotnetVersion = $".NET {Environment.Version}";
            
            // 获取Avalonia版本信息
            var avaloniaAssembly = typeof(Avalonia.Application).Assembly;
            var avaloniaName = avaloniaAssembly.GetName();
            AvaloniaVersion = avaloniaName.Version?.ToString() ?? "11.1.3";
        }
        catch (Exception)
        {
            // The catch overwrites all four fields, including any set before the exception, so the
            // screen shows one consistent set of values.
            Version = "32.2.6.0";
            BuildDate = "2025-01-01";
            DotnetVersion = ".NET 9.0";
            AvaloniaVersion = "11.1.3";
        }
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            // 打开官方网站
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://lifeportal.example",
                UseShellExecute = true
            };
            // With UseShellExecute set to true, the system hands the address to the default
            // handler instead of trying to run it as an executable.
            System.Diagnostics.Process.Start(processInfo);
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    [RelayCommand]
    private void OpenUserAgreement()
    {
        try
        {
            // 打开用户协议页面
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://lifeportal.example/agreement.html",
                UseShellExecute = true
            };
            // Same shell launch as OpenWebsite; errors are ignored, so the command never throws
            // into the UI.
            System.Diagnostics.Process.Start(processInfo);
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    [RelayCommand]
    private void OpenPrivacyPolicy()
    {
        try
        {
            // 打开隐私政策页面
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://lifeportal.example/privacy.html",
                UseShellExecute = true
            };
            // Same pattern as the other links: a failed launch leaves the view unchanged.
            System.Diagnostics.Process.Start(processInfo);
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }

    /// <summary>
    /// 检查更新的结果文字
    /// </summary>
    [ObservableProperty]
    private string _updateStatus = "";

    /// <summary>
    /// 向服务端查询最新版本并与当前版本比较
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Set before the await so the view shows progress while the request is pending.
        UpdateStatus = "正在检查更新...";
        var response = await App.GetService<IApiService>()!.GetAsync<JObject>(ApiServer.WebApi, "/app/version");
        // latest stays null if the call failed, Data is null or the object has no "version" key.
        var latest = response.Success ? response.Data?["version"]?.ToString() : null;
        // A null or empty result counts as failure; otherwise a positive CompareVersions result is
        // reported as a newer version.
        UpdateStatus = string.IsNullOrEmpty(latest)
            ? "检查更新失败，请稍后重试"
            : VersionHelper.CompareVersions(latest, Version) > 0 ? $"发现新版本 {latest}" : "当前已是最新版本";
    }
}
