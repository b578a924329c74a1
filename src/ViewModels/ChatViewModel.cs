/*
 * Exposes the chat page address, cookie string and user agent as bindable properties. Cookies is
 * filled from IApiService at construction and again whenever RefreshCookies is called.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;

namespace Talrovik.ViewModels
{
    public partial class ChatViewModel : ObservableObject
    {
        private readonly IApiService _apiService;

        [ObservableProperty]
        private string _chatUrl = "https://115.com/chat";

        [ObservableProperty]
        private string _cookies = string.Empty;

        [ObservableProperty]
        private string _userAgent = "115Desktop/1.0";

        public ChatViewModel(IApiService apiService)
        {
            _apiService = apiService;
            LoadCookies();
        }

        public void RefreshCookies()
        {
            LoadCookies();
        }

        /// <summary>
        /// A null or empty cookie keeps the previous value, and any exception from GetCookie is
        /// swallowed so construction never fails on it.
        /// </summary>
        private void LoadCookies()
        {
            try
            {
                var cookie = _apiService.GetCookie();
                if (!string.IsNullOrEmpty(cookie))
                {
                    Cookies = cookie;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
