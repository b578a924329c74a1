// Stand-in cloud server: the sign-in state (QR codes, failed passwords, two-step logins, captchas).
// The SMS codes themselves are kept in SocialStore's SentSmsCodes, the one code book of the stand-in.
using System.Security.Cryptography;
using System.Text;

namespace CloudServer;

/// <summary>A QR login code: Status 0 waiting, 1 scanned, 2 confirmed by UserId.</summary>
public sealed class QrTokenRecord
{
    public string Uid { get; set; } = "";
    public string Sign { get; set; } = "";
    public long Time { get; set; }
    public int Status { get; set; }
    public string UserId { get; set; } = "";
}

public sealed partial class StoreData
{
    public Dictionary<string, QrTokenRecord> QrTokens { get; set; } = new();
    /// <summary>User id → wrong passwords in a row; from CaptchaAfter on a login needs a solved captcha.</summary>
    public Dictionary<string, int> PasswordFailures { get; set; } = new();
    /// <summary>User id → when the password of a two-step account was right (the SMS step may follow).</summary>
    public Dictionary<string, long> TwoStepPending { get; set; } = new();
    /// <summary>Captcha challenge id → its answer; token → when the solved captcha handed it out.</summary>
    public Dictionary<string, string> CaptchaChallenges { get; set; } = new();
    public Dictionary<string, long> CaptchaTokens { get; set; } = new();
}

public static class AuthStore
{
    public const int CaptchaAfter = 3;
    public const long QrLifetime = 300;
    public const long TwoStepLifetime = 600;

    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>The password as the client sends it (lowercase hex SHA-1, cipher_ver 1).</summary>
    public static string PasswordHash(string password) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(password)));

    /// <summary>The user an account names: user name or phone, with or without the country prefix 86. Call under the lock.</summary>
    public static UserRecord? FindAccount(Store store, string account) =>
        store.Data.Users.Values.FirstOrDefault(u => account.Length > 0
            && (u.UserName == account || u.Mobile == account || (u.Mobile.Length > 0 && account == "86" + u.Mobile)));

    public static string MaskedMobile(string mobile) => mobile.Length == 11 ? mobile[..3] + "****" + mobile[7..] : mobile;
}
