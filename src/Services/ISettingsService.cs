/*
 * Declares persisted storage for the login cookie, the user info and generic keyed settings, with
 * get and save for each and clear for the cookie and user info.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    public interface ISettingsService
    {
        Task<string?> GetCookieAsync();
        Task SaveCookieAsync(string cookie);
        Task ClearCookieAsync();
        Task<UserInfo?> GetUserInfoAsync();
        Task SaveUserInfoAsync(UserInfo userInfo);
        Task ClearUserInfoAsync();
        Task<T?> GetSettingAsync<T>(string key);
        Task SaveSettingAsync<T>(string key, T value);
    }
}
