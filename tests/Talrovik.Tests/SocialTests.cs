using System.Text.Json;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>
/// Friends, chat, the social page and phone binding against the stand-in, with the two
/// accounts demo (100001) and friend (100002), each signed in on its own ApiService.
/// </summary>
public class SocialTests
{
    private const string Demo = "100001", FriendId = "100002";
    private static readonly string StandIn = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";
    private static readonly HttpClient Plain = new();

    private static async Task<string> StandInAsync(string path, string field) =>
        JsonDocument.Parse(await Plain.GetStringAsync(StandIn + path)).RootElement.GetProperty(field).ToString();

    private static async Task<ApiService> SignInAsync(string user)
    {
        var api = new ApiService(new AppConfigService());
        api.SetCookie(await StandInAsync($"/standin/session?user={user}", "cookie"));
        return api;
    }

    private static async Task<SocialService> SocialAsync(string user) =>
        new(await SignInAsync(user), App.GetService<IUploadService>()!);

    /// <summary>Demo and friend as friends: a request each way (the second accepts the first).</summary>
    private static async Task<(SocialService Demo, SocialService Friend)> FriendsAsync()
    {
        var (demo, friend) = (await SocialAsync("demo"), await SocialAsync("friend"));
        await demo.SendFriendRequestAsync(FriendId, "hi");
        await friend.SendFriendRequestAsync(Demo, "hi");
        return (demo, friend);
    }

    [Fact]
    public async Task FriendRequestsRefusedCarryTheReason()
    {
        var (demo, _) = await FriendsAsync();
        Assert.Equal("用户ID不能为空", (await demo.SendFriendRequestAsync(" ", "x")).ErrorMessage);
        Assert.Equal("对方已经是你的好友", (await demo.SendFriendRequestAsync(FriendId, "again")).ErrorMessage);
        Assert.False((await demo.SendFriendRequestAsync("999999", "x")).Success);
        Assert.False((await demo.UpdateFriendRemarkAsync("999999", "x")).Success);
    }

    [Fact]
    public async Task ChatSendReplyMarkReadAndClear()
    {
        var (demo, friend) = await FriendsAsync();
        var notifications = App.GetService<INotificationService>()!;
        var chat = new ChatDetailViewModel(demo, notifications);
        await chat.InitializeAsync(new Friend { Fid = FriendId, FriendName = "friend" });
        var before = chat.Messages.Count;

        chat.NewMessageText = "   ";
        await chat.SendMessageCommand.ExecuteAsync(null);
        Assert.Equal(before, chat.Messages.Count);
        Assert.Equal("消息内容不能为空", (await demo.SendMessageAsync(FriendId, "")).ErrorMessage);

        var text = "你好 " + Guid.NewGuid().ToString("N")[..8];
        chat.NewMessageText = text;
        await chat.SendMessageCommand.ExecuteAsync(null);
        Assert.Equal("", chat.NewMessageText);
        Assert.True((await friend.SendMessageAsync(Demo, "回复 " + text)).Success);

        await chat.RefreshCommand.ExecuteAsync(null);
        var mine = chat.Messages[^2];
        var reply = chat.Messages[^1];
        Assert.Equal((text, MessageDirection.Sent), (mine.Content, mine.Direction));
        Assert.Equal(("回复 " + text, MessageDirection.Received), (reply.Content, reply.Direction));

        Assert.True((await demo.MarkMessagesAsReadAsync(FriendId, new List<string> { reply.MessageId })).Success);
        Assert.False((await demo.MarkMessagesAsReadAsync(FriendId, new List<string> { mine.MessageId })).Success);
        Assert.False((await demo.MarkMessagesAsReadAsync(FriendId, new List<string>())).Success);

        var announced = new List<string?>();
        chat.PropertyChanged += (_, e) => announced.Add(e.PropertyName);
        await chat.ClearHistoryCommand.ExecuteAsync(null);
        Assert.True(chat.Messages.Count == 0 && chat.IsEmpty && announced.Contains(nameof(chat.IsEmpty)));
        await chat.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(reply.MessageId, chat.Messages[^1].MessageId);
    }

    [Fact]
    public async Task ChatSendsAfterSigningOutAndInAsAnotherUserAndBack()
    {
        await FriendsAsync();
        var (api, social) = (App.GetService<IApiService>()!, App.GetService<ISocialService>()!);
        var auth = new AuthService(api, new SettingsService(), new CacheService());
        foreach (var (user, to) in new[] { ("demo", FriendId), ("friend", Demo), ("demo", FriendId) })
        {
            await auth.LoginWithPasswordAsync(user, user + "123");
            Assert.True((await social.SendMessageAsync(to, "又登录了 " + user)).Success);
            await auth.LogoutAsync();
        }
    }

    [Fact]
    public async Task FilesSentToAFriendShowInTheirHistory()
    {
        var (demo, friend) = await FriendsAsync();
        var fileId = "f" + Guid.NewGuid().ToString("N")[..10];
        Assert.True((await demo.SendFileToFriendAsync(new SendFileToFriendRequest { FriendUserId = FriendId, FileIds = { fileId }, Message = "给你" })).Success);
        var node = new FileNode { FileName = "报告.pdf", PickCode = "pc" + fileId, FileSize = 2048 };
        Assert.True((await demo.SendFileMessageAsync(FriendId, node)).Success);
        Assert.False((await demo.SendFileToFriendAsync(new SendFileToFriendRequest { FriendUserId = FriendId })).Success);

        var history = (await friend.GetChatHistoryAsync(Demo)).Data!;
        var byId = Assert.Single(history, m => m.FileId == fileId);
        var byNode = Assert.Single(history, m => m.FileId == node.PickCode);
        Assert.True(byId.IsFileMessage && byId.Direction == MessageDirection.Received);
        Assert.Equal(("报告.pdf", 2048L, "2 KB"), (byNode.FileName, byNode.FileSize, byNode.FormattedFileSize));
    }

    [Fact]
    public async Task EachSocialTabHasItsOwnAddress()
    {
        var social = new SocialViewModel(await SignInAsync("demo"));
        var urls = new List<string>();
        foreach (var navigate in new[] { social.NavigateToCommunityCommand, social.NavigateToGamesCommand, social.NavigateToChatCommand, social.NavigateToJianghuCommand })
        {
            navigate.Execute(null);
            urls.Add(social.SocialUrl);
        }
        Assert.Equal(4, urls.Distinct().Count());
        Assert.True(social.IsJianghuActive && !social.IsChatActive);
    }

    [Fact]
    public async Task ProfileHasNameAvatarSpaceAndNoMembership()
    {
        var auth = new AuthService(await SignInAsync("demo"), App.GetService<ISettingsService>()!, App.GetService<ICacheService>()!);
        var user = (await auth.GetUserInfoAsync()).Data!;
        Assert.Equal(("demo", Demo), (user.UserName, user.UserId));
        Assert.True(user.TotalSpace > 0 && user.UsedSpace <= user.TotalSpace);
        Assert.False(user.IsVip);
        using var browser = new HttpClient();
        Assert.StartsWith("image/", (await browser.GetAsync(user.Avatar)).Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task PhoneBindingNeedsTheCodeSent()
    {
        var auth = new AuthService(await SignInAsync("demo"), App.GetService<ISettingsService>()!, App.GetService<ICacheService>()!);
        var binding = new PhoneBindingViewModel(auth) { PhoneNumber = "13800000001" };
        var result = binding.WaitForResultAsync();
        _ = binding.WaitForResultAsync(); // the window waits too (PhoneBindingWindow.OnOpened)

        await binding.SendSmsCodeCommand.ExecuteAsync(null);
        Assert.Equal("验证码已发送，请查收短信", binding.StatusMessage);
        var code = await StandInAsync("/standin/last-bind-code?phone=13800000001", "code");

        binding.SmsCode = code == "123456" ? "654321" : "123456";
        await binding.SubmitBindingCommand.ExecuteAsync(null);
        Assert.StartsWith("绑定失败", binding.StatusMessage);
        Assert.False(result.IsCompleted);

        binding.SmsCode = code;
        await binding.SubmitBindingCommand.ExecuteAsync(null);
        Assert.Equal("绑定成功！", binding.StatusMessage);
        Assert.True(await result.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
