using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>Signing in against the stand-in; each test makes its own account, so none sees another's state.</summary>
public class AuthTests
{
    private static readonly HttpClient StandIn = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765") };

    private static async Task<JsonElement> Local(string pathAndQuery) =>
        JsonDocument.Parse(await StandIn.GetStringAsync(pathAndQuery)).RootElement;

    private static async Task<(string Name, string Password, string Phone)> NewAccount(bool twoStep = false)
    {
        var name = "t" + Guid.NewGuid().ToString("N")[..12];
        var phone = "139" + Random.Shared.Next(10000000, 100000000);
        await Local($"/standin/user?name={name}&password=pw-{name}&mobile={phone}&twostep={(twoStep ? 1 : 0)}");
        return (name, "pw-" + name, phone);
    }

    private static AuthService NewAuth(out ApiService api)
    {
        api = new ApiService(new AppConfigService());
        return new AuthService(api, new SettingsService(), new CacheService());
    }

    private static async Task<string> LastCode(string phone, string tpl = "login_from_sms") =>
        (await Local($"/standin/last-code?phone={phone}&tpl={tpl}")).GetProperty("code").GetString()!;

    private static string OtherThan(string code) => code == "123456" ? "654321" : "123456";

    [Fact]
    public async Task QrCodeConfirmedOnThePhoneSignsInOnce()
    {
        var auth = NewAuth(out _);
        var (name, _, _) = await NewAccount();
        var qr = (await auth.LoginWithQRCodeAsync()).Data!.Data!;
        Assert.Equal(0, (await auth.CheckQRCodeStatusAsync(qr.Uid!, qr.Sign!, qr.Time)).Data!.Data!.Status);

        await Local($"/standin/qr/confirm?uid={qr.Uid}&user={name}");

        Assert.Equal(2, (await auth.CheckQRCodeStatusAsync(qr.Uid!, qr.Sign!, qr.Time)).Data!.Data!.Status);
        Assert.Equal(1, (await auth.CompleteQRCodeLoginAsync(qr.Uid!)).Data!.State);
        Assert.Equal(name, auth.GetCurrentUser()!.UserName);
        Assert.Equal(name, (await auth.GetUserInfoAsync()).Data!.UserName);
        Assert.NotEqual(1, (await auth.CompleteQRCodeLoginAsync(qr.Uid!)).Data!.State);
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndTheRightOneSignsIn()
    {
        var auth = NewAuth(out var api);
        var (name, password, _) = await NewAccount();

        var wrong = await auth.LoginWithPasswordAsync(name, "wrong");
        Assert.Equal(40101009, wrong.Data!.Code);
        Assert.Equal("", api.GetCookie());

        Assert.Equal(1, (await auth.LoginWithPasswordAsync(name, password)).Data!.State);
        Assert.Contains("SEID=", api.GetCookie());
        Assert.Equal(name, auth.GetCurrentUser()!.UserName);
    }

    [Fact]
    public async Task RepeatedWrongPasswordsAskForTheCaptchaWhoseCallbackTokenLetsTheLoginThrough()
    {
        var auth = NewAuth(out _);
        var (name, password, _) = await NewAccount();
        for (var i = 0; i < 3; i++)
        {
            await auth.LoginWithPasswordAsync(name, "wrong");
        }
        Assert.Equal(40103000, (await auth.LoginWithPasswordAsync(name, password)).Data!.Code);

        // The browser's part: the page, the answer, and the redirect to the app's callback.
        var captcha = new CaptchaViewModel(clientType: "web", scene: "sms_login");
        captcha.StartLocalCallbackServer();
        try
        {
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var page = await browser.GetStringAsync(captcha.CaptchaUrl);
            var form = Regex.Match(page, @"(\d+) \+ (\d+)</b>.*name='challenge' value='(\w+)'.*name='callback' value='([^']+)'");
            var answer = await browser.PostAsync(new Uri(new Uri(captcha.CaptchaUrl!), "/?ac=ali_vali"), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["answer"] = (int.Parse(form.Groups[1].Value) + int.Parse(form.Groups[2].Value)).ToString(),
                ["challenge"] = form.Groups[3].Value,
                ["callback"] = WebUtility.HtmlDecode(form.Groups[4].Value)
            }));
            await browser.GetAsync(answer.Headers.Location);
            var token = await captcha.WaitForResultAsync();

            Assert.Equal(1, (await auth.LoginWithPasswordAsync(name, password, token)).Data!.State);
        }
        finally
        {
            captcha.Cleanup();
        }
    }

    [Fact]
    public async Task SmsCodeSignsInOnceAndAWrongCodeIsRefused()
    {
        var auth = NewAuth(out var api);
        var (name, _, phone) = await NewAccount();
        Assert.Equal(1, (await auth.SendSmsCodeAsync(phone)).Data!.State);
        var code = await LastCode(phone);

        Assert.NotEqual(1, (await auth.LoginWithSmsCodeAsync(phone, OtherThan(code))).Data!.State);
        Assert.Equal("", api.GetCookie());
        Assert.Equal(1, (await auth.LoginWithSmsCodeAsync(phone, code)).Data!.State);
        Assert.Equal(name, auth.GetCurrentUser()!.UserName);
        Assert.NotEqual(1, (await auth.LoginWithSmsCodeAsync(phone, code)).Data!.State);
    }

    [Fact]
    public async Task TwoStepAccountSignsInOnlyWithTheCodeSentToItsPhone()
    {
        var auth = NewAuth(out var api);
        var (name, password, phone) = await NewAccount(twoStep: true);

        var first = await auth.LoginWithPasswordAsync(name, password);
        Assert.Equal(40101010, first.Data!.Code);
        Assert.Equal("", api.GetCookie());
        Assert.Equal(1, (await auth.SendTwoStepVerificationCodeAsync(first.Data.Data!.User_Id.ToString())).Data!.State);
        var code = await LastCode(phone, "login_from_two_step");

        Assert.NotEqual(1, (await auth.SubmitTwoStepVerificationCodeAsync(name, OtherThan(code))).Data!.State);
        Assert.Equal(1, (await auth.SubmitTwoStepVerificationCodeAsync(name, code)).Data!.State);
        Assert.Equal(name, auth.GetCurrentUser()!.UserName);
    }

    [Fact]
    public async Task AnExpiredOrLoggedOutSessionRaisesSessionExpired()
    {
        var auth = NewAuth(out var api);
        var (name, password, _) = await NewAccount();
        var expired = 0;
        api.SessionExpired += (_, _) => expired++;

        await auth.LoginWithPasswordAsync(name, password);
        Assert.True((await api.GetAsync<JObject>("/user/info")).Success);
        await Local($"/standin/expire?user={name}");
        Assert.False((await api.GetAsync<JObject>("/user/info")).Success);
        Assert.Equal(1, expired);

        await auth.LoginWithPasswordAsync(name, password);
        var cookie = api.GetCookie();
        await auth.LogoutAsync();
        Assert.Equal("", api.GetCookie());
        api.SetCookie(cookie);
        Assert.False((await api.GetAsync<JObject>("/user/info")).Success);
        Assert.Equal(2, expired);
    }
}
