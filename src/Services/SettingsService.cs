/*
 * Stores app settings as one indented JSON object in a settings file under the user's
 * application-data folder, with one entry per key. Reads parse the whole file each time and return
 * default on any problem. Saves read, modify and rewrite the whole file under a single lock.
 * Cookie and user-info helpers are built on these two methods, and the cookie is encrypted through
 * SecureStorage before it is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Talrovik.Models;
using Talrovik.Helpers;
using Newtonsoft.Json;

namespace Talrovik.Services
{
    /// <summary>
    /// 设置服务
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly string _settingsPath;
        /// <summary>
        /// Static, so saves from every instance in the process share one lock on the same file.
        /// </summary>
        private static readonly SemaphoreSlim SaveLock = new(1, 1);

        public SettingsService()
        {
            // 数据目录：%AppData%\115Life\
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "lanmeTro"
            );
            // Creating a directory that already exists does nothing, so this runs safely on each
            // construction.
            Directory.CreateDirectory(dataDir);
            _settingsPath = Path.Combine(dataDir, "settings.json");
        }

        /// <summary>
        /// 获取Cookie（自动解密）
        /// </summary>
        public async Task<string?> GetCookieAsync()
        {
            string? encryptedCookie = await GetSettingAsync<string>("Cookie");
            if (string.IsNullOrEmpty(encryptedCookie))
                return null;

            // Only InvalidOperationException is caught below; any other exception from decrypting
            // or re-saving reaches the caller.
            try
            {
                // 如果是明文，直接返回并重新加密保存
                if (!SecureStorage.IsEncrypted(encryptedCookie))
                {
                    // A plaintext value is written back in encrypted form, so from then on the
                    // stored cookie is encrypted; the plaintext is still returned this time.
                    await SaveCookieAsync(encryptedCookie);
                    return encryptedCookie;
                }

                // 解密返回
                return SecureStorage.Decrypt(encryptedCookie);
            }
            catch (InvalidOperationException ex)
            {
                // 解密失败，说明 cookie 已损坏
                System.Diagnostics.Debug.WriteLine($"[SettingsService] Cookie解密失败: {ex.Message}");
                
                // 清空损坏的Cookie，避免重复尝试
                await ClearCookieAsync();
                // A cookie that cannot be decrypted is removed, so the next read finds nothing and
                // returns null without trying again.
                return null;
            }
        }

        /// <summary>
        /// 保存Cookie（自动加密）
        /// </summary>
        public async Task SaveCookieAsync(string cookie)
        {
            string encryptedCookie = SecureStorage.Encrypt(cookie);
            await SaveSettingAsync("Cookie", encryptedCookie);
        }

        /// <summary>
        /// 清空Cookie
        /// </summary>
        public async Task ClearCookieAsync()
        {
            // Saving null deletes the key, so a later read returns null.
            await SaveSettingAsync<string?>("Cookie", null);
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        public async Task<UserInfo?> GetUserInfoAsync()
        {
            return await GetSettingAsync<UserInfo>("UserInfo");
        }

        /// <summary>
        /// 保存用户信息
        /// </summary>
        public async Task SaveUserInfoAsync(UserInfo userInfo)
        {
            await SaveSettingAsync("UserInfo", userInfo);
        }

        /// <summary>
        /// 清空用户信息
        /// </summary>
        public async Task ClearUserInfoAsync()
        {
            await SaveSettingAsync<UserInfo?>("UserInfo", null);
        }

        /// <summary>
        /// 获取设置
        /// </summary>
        public async Task<T?> GetSettingAsync<T>(string key)
        {
            try
            {
                if (!File.Exists(_settingsPath))
                    return default;

                string json = await File.ReadAllTextAsync(_settingsPath);
                // Json.NET turns nested objects into JObject and numbers into long or double, so
                // stored values often differ from T.
                var settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

                if (settings == null || !settings.ContainsKey(key))
                    return default;

                object? value = settings[key];
                // A missing key and a null value both give default, and callers cannot tell them
                // apart.
                if (value == null)
                    return default;

                // 如果类型匹配，直接返回
                if (value is T typedValue)
                    return typedValue;

                // 否则尝试反序列化
                string valueJson = JsonConvert.SerializeObject(value);
                // Otherwise the value goes through JSON and back, so an int setting read back as a
                // long, or a UserInfo held as a JObject, still converts. A conversion that fails
                // throws and ends in the catch, which returns default.
                return JsonConvert.DeserializeObject<T>(valueJson);
            }
            catch
            {
                // A missing file, malformed JSON or a failed conversion all give default, and no
                // error is reported.
                return default;
            }
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public async Task SaveSettingAsync<T>(string key, T value)
        {
            // The lock is taken before the read so that no other save can change the file between
            // this read and the write.
            await SaveLock.WaitAsync();
            try
            {
                // Read, change and write the whole file each time, one save at a time, so
                // concurrent saves don't overwrite each other's changes.
                Dictionary<string, object> settings;

                // 读取现有设置
                if (File.Exists(_settingsPath))
                {
                    string json = await File.ReadAllTextAsync(_settingsPath);
                    // A file that contains only null yields a fresh empty dictionary.
                    settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(json) 
                              ?? new Dictionary<string, object>();
                }
                else
                {
                    settings = new Dictionary<string, object>();
                }

                // 更新值
                if (value == null)
                {
                    // Saving null deletes the key instead of storing a JSON null, which is how
                    // ClearCookieAsync and ClearToken remove their entries.
                    settings.Remove(key);
                }
                else
                {
                    settings[key] = value;
                }

                // 保存到文件
                string newJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
                // Exceptions from reading, parsing or writing are swallowed, so a failed save
                // gives the caller no error.
                await File.WriteAllTextAsync(_settingsPath, newJson);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Released in finally, so a failed save does not leave later saves waiting
                // forever.
                SaveLock.Release();
            }
        }
    }
}
