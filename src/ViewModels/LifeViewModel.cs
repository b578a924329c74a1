using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 115生活视图模型
/// </summary>
public partial class LifeViewModel : ObservableObject
{
    private readonly IApiService _apiService;

    /// <summary>
    /// 115生活页面地址
    /// </summary>
    [ObservableProperty]
    private string _lifeUrl = "https://f.115.com/life/mine/vip";

    /// <summary>
    /// Cookies
    /// </summary>
    [ObservableProperty]
    private string _cookies = string.Empty;

    /// <summary>
    /// User-Agent
    /// </summary>
    [ObservableProperty]
    private string _userAgent = "115Desktop/1.0";

    public LifeViewModel(IApiService apiService)
    {
        _apiService = apiService;
        
        // 初始化时读取 Cookies
        LoadCookies();
    }

    /// <summary>
    /// 刷新 Cookies（当用户从 Token 页面返回时调用）
    /// </summary>
    public void RefreshCookies()
    {
        // Rereads the cookie each time because it can change after the view model was created.
        LoadCookies();
    }

    /// <summary>
    /// 从 ApiService 加载 Cookies
    /// </summary>
    private void LoadCookies()
    {
        try
        {
            var cookie = _apiService.GetCookie();
            // An empty or null cookie from the service keeps the previous Cookies value, so a
            // refresh never clears cookies already loaded.
            if (!string.IsNullOrEmpty(cookie))
            {
                Cookies = cookie;
            }
        }
        catch (Exception ex)
        {
            // Failures are only written to debug output; the constructor calls this, so a throwing
            // service does not stop construction.
            System.Diagnostics.Debug.WriteLine($"加载Cookie失败: {ex.Message}");
        }
    }
}
