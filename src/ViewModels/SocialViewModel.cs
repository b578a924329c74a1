/*
 * Drives an embedded social page. It holds the address to show, the login cookie and a user-agent
 * string for the view, plus four flags that mark the selected tab. Each navigate command sets the
 * address and then calls UpdateActiveState, so exactly one flag is true afterwards.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class SocialViewModel : ObservableObject
{
    private readonly IApiService _apiService;

    [ObservableProperty]
    private string _socialUrl = "https://f.115.com/social/jianghu";

    [ObservableProperty]
    private string _cookies = string.Empty;

    [ObservableProperty]
    private string _userAgent = "115Desktop/1.0";

    /// <summary>
    /// Starts true to match the initial address.
    /// </summary>
    [ObservableProperty]
    private bool _isJianghuActive = true;

    [ObservableProperty]
    private bool _isCommunityActive;

    [ObservableProperty]
    private bool _isGamesActive;

    [ObservableProperty]
    private bool _isChatActive;

    public SocialViewModel(IApiService apiService)
    {
        // The cookie is read once here; RefreshCookies repeats the read after a later login.
        _apiService = apiService;
        
        // 获取当前登录的 Cookie
        LoadCookies();
    }

    /// <summary>
    /// 公共方法：供外部调用刷新 Cookie
    /// </summary>
    public void RefreshCookies()
    {
        LoadCookies();
    }

    private void LoadCookies()
    {
        try
        {
            // If the read throws, Cookies keeps its earlier value.
            var cookie = _apiService.GetCookie();
            // An empty or null cookie clears the previous value, so a refresh after logout
            // drops the old session.
            Cookies = cookie ?? string.Empty;
        }
        catch (Exception)
        {
            // 获取 Cookie 失败
        }
    }

    [RelayCommand]
    private void NavigateToJianghu()
    {
        SocialUrl = "https://f.115.com/social/jianghu";
        UpdateActiveState("jianghu");
    }

    [RelayCommand]
    private void NavigateToCommunity()
    {
        SocialUrl = "https://f.115.com/social/community";
        UpdateActiveState("community");
    }

    [RelayCommand]
    private void NavigateToGames()
    {
        SocialUrl = "https://f.115.com/social/games/lucky5";
        UpdateActiveState("games");
    }

    [RelayCommand]
    private void NavigateToChat()
    {
        SocialUrl = "https://f.115.com/social/chat";
        UpdateActiveState("chat");
    }

    private void UpdateActiveState(string activeTab)
    {
        // Each flag is compared against the given key, so an unknown key clears all four.
        IsJianghuActive = activeTab == "jianghu";
        IsCommunityActive = activeTab == "community";
        IsGamesActive = activeTab == "games";
        IsChatActive = activeTab == "chat";
    }
}
