/*
 * These are response shapes read by AuthService.GetUserInfoAsync. It takes the user fields, the
 * space totals, Vip.Level as the last VIP source, and Mark as the first.
 */
using System.Text.Json;
using AppHelper = Talrovik.Helpers.PlatformHelper;
using Talrovik.Models;
using System.Security.Cryptography;

namespace Talrovik.Services;

// API响应模型
internal class UserInfoResponse
{
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? Email { get; set; }
    public string? Mobile { get; set; }
    public string? Avatar { get; set; }
    public SpaceInfo? Space { get; set; }
    public VipInfo? Vip { get; set; }
    public int Mark { get; set; } // 用户VIP标记
}

internal class SpaceInfo
{
    public long TotalSize { get; set; }
    public long UsedSize { get; set; }
}

internal class VipInfo
{
    public int Level { get; set; }
    /// <summary>
    /// These are Unix seconds, turned into a date with DateTimeOffset.FromUnixTimeSeconds; 0 gives
    /// 1970-01-01.
    /// </summary>
    public long ExpireTime { get; set; }
}
