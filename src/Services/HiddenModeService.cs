/*
 * Keeps hidden-mode settings (an enabled flag, a password hash and a list of hidden file ids) as
 * one JSON string under a single settings key through ISettingsService, loading it once at
 * construction. Members that read or change those settings await the load task first, and each
 * change re-serializes and saves the whole object. Unlock state is a separate in-memory flag:
 * SetupPasswordAsync and UnlockAsync set it, LockAsync clears it, and it is never saved.
 * VerifyPasswordAsync only compares hashes, so callers unlock explicitly after a successful check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 隐藏模式服务实现
/// </summary>
public class HiddenModeService : IHiddenModeService
{
    private readonly ISettingsService _settingsService;
    private HiddenModeSettings _settings = new();
    /// <summary>
    /// Starts false for each new instance because it is not part of the saved settings.
    /// </summary>
    private bool _isUnlocked;
    private readonly Task _loadTask;

    private const string SettingsKey = "HiddenMode";

    public HiddenModeService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        // The load is started here; every member that uses the settings awaits it first.
        _loadTask = LoadSettingsAsync();
    }

    /// <summary>
    /// An empty or missing stored string keeps the default settings object, and a JSON null literal
    /// deserializes to null and is replaced with fresh defaults.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        var json = await _settingsService.GetSettingAsync<string>(SettingsKey);
        if (!string.IsNullOrEmpty(json))
        {
            _settings = JsonSerializer.Deserialize<HiddenModeSettings>(json) ?? new HiddenModeSettings();
        }
    }

    private async Task SaveSettingsAsync()
    {
        var json = JsonSerializer.Serialize(_settings);
        await _settingsService.SaveSettingAsync(SettingsKey, json);
    }

    /// <summary>
    /// 检查隐藏模式是否启用
    /// </summary>
    public async Task<bool> IsEnabledAsync()
    {
        await _loadTask;
        return await Task.FromResult(_settings.IsEnabled);
    }

    /// <summary>
    /// 设置隐藏模式密码
    /// </summary>
    public async Task<bool> SetupPasswordAsync(string password)
    {
        await _loadTask;
        // Rejects blank passwords and anything shorter than 4 characters; e.g. "abc" returns false
        // without touching the stored settings.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 4)
            return false;

        _settings.IsEnabled = true;
        _settings.PasswordHash = HashPassword(password);
        // The save happens before the instance is marked unlocked, so a failing save throws out of
        // the method with _isUnlocked left as it was, although the in-memory settings already hold
        // the new hash.
        await SaveSettingsAsync();
        _isUnlocked = true;
        return true;
    }

    /// <summary>
    /// 验证隐藏模式密码
    /// </summary>
    public async Task<bool> VerifyPasswordAsync(string password)
    {
        await _loadTask;
        return await Task.FromResult(HashPassword(password) == _settings.PasswordHash);
    }

    /// <summary>
    /// 修改隐藏模式密码
    /// </summary>
    public async Task<bool> ChangePasswordAsync(string oldPassword, string newPassword)
    {
        // VerifyPasswordAsync awaits the load task, so this method sees the loaded hash before it
        // compares.
        if (!await VerifyPasswordAsync(oldPassword))
            return false;

        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 4)
            return false;

        _settings.PasswordHash = HashPassword(newPassword);
        await SaveSettingsAsync();
        return true;
    }

    /// <summary>
    /// 隐藏文件
    /// </summary>
    public async Task HideFileAsync(string fileId, string fileName, bool isDirectory)
    {
        await _loadTask;
        // Adding an id that is already present changes nothing and writes nothing.
        if (!_settings.HiddenFileIds.Contains(fileId))
        {
            _settings.HiddenFileIds.Add(fileId);
            await SaveSettingsAsync();
        }
    }

    /// <summary>
    /// 取消隐藏文件
    /// </summary>
    public async Task UnhideFileAsync(string fileId)
    {
        await _loadTask;
        if (_settings.HiddenFileIds.Contains(fileId))
        {
            _settings.HiddenFileIds.Remove(fileId);
            await SaveSettingsAsync();
        }
    }

    /// <summary>
    /// 获取隐藏文件列表
    /// </summary>
    public async Task<List<HiddenItem>> GetHiddenItemsAsync()
    {
        return await Task.FromResult(new List<HiddenItem>());
    }

    /// <summary>
    /// 检查文件是否已隐藏
    /// </summary>
    public async Task<bool> IsFileHiddenAsync(string fileId)
    {
        await _loadTask;
        return await Task.FromResult(_settings.HiddenFileIds.Contains(fileId));
    }

    /// <summary>
    /// 检查隐藏模式是否已解锁
    /// </summary>
    public async Task<bool> IsUnlockedAsync()
    {
        return await Task.FromResult(_isUnlocked);
    }

    /// <summary>
    /// 解锁隐藏模式
    /// </summary>
    public async Task UnlockAsync()
    {
        _isUnlocked = true;
        await Task.CompletedTask;
    }

    /// <summary>
    /// 锁定隐藏模式
    /// </summary>
    public async Task LockAsync()
    {
        _isUnlocked = false;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Takes SHA-256 over the UTF-8 bytes and Base64-encodes the result, so every hash is a
    /// 44-character string and equal passwords give equal hashes.
    /// </summary>
    private string HashPassword(string password)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(password);
        return Convert.ToBase64String(sha256.ComputeHash(bytes));
    }
}
