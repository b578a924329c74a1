using System.Text.Json;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>The friends page (FriendsViewModel) against the stand-in, with two accounts of this run's own.</summary>
public class FriendsTests
{
    private static readonly string StandIn = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";
    private static readonly HttpClient Plain = new();

    private static async Task<string> StandInAsync(string path, string field) =>
        JsonDocument.Parse(await Plain.GetStringAsync(StandIn + path)).RootElement.GetProperty(field).ToString();

    private static async Task<(string Id, SocialService Social)> UserAsync(string name)
    {
        var id = await StandInAsync($"/standin/user?name={name}", "user_id");
        var api = new ApiService(new AppConfigService());
        api.SetCookie(await StandInAsync($"/standin/session?user={name}", "cookie"));
        return (id, new SocialService(api, App.GetService<IUploadService>()!));
    }

    [Fact]
    public async Task SearchARequestAcceptedARemarkAndTheChatFilters()
    {
        var run = Guid.NewGuid().ToString("N")[..8];
        var ((meId, me), (otherId, other)) = (await UserAsync("fa" + run), await UserAsync("fb" + run));
        var dialogs = new FakeDialogs { Input = "hi" };
        var page = new FriendsViewModel(me, App.GetService<INotificationService>()!, dialogs);
        await page.InitializeAsync();
        Assert.Empty(page.Friends);

        page.SearchKeyword = "fb" + run;
        await page.InitializeAsync();
        Assert.Equal((otherId, 0), (Assert.Single(page.Friends).Fid, page.Friends[0].Status));
        await page.SendFriendRequestCommand.ExecuteAsync(page.Friends[0]);
        var theirs = new FriendsViewModel(other, App.GetService<INotificationService>()!, dialogs) { SearchKeyword = "fa" + run };
        await theirs.InitializeAsync();
        await theirs.SendFriendRequestCommand.ExecuteAsync(theirs.Friends[0]);
        page.SearchKeyword = "";
        await page.InitializeAsync();
        Assert.Equal((otherId, 1), (Assert.Single(page.Friends).Fid, page.Friends[0].Status));
        dialogs.Input = " Bob ";
        await page.EditFriendRemarkCommand.ExecuteAsync(page.Friends[0]);
        Assert.Equal("Bob", Assert.Single(page.Friends).DisplayName);

        page.SwitchChatFilterCommand.Execute(ChatFilterType.GroupChat);
        Assert.True(page.IsGroupChatTabSelected && page.Friends.Count == 0);
        page.SwitchChatFilterCommand.Execute(ChatFilterType.PrivateChat);
        Assert.Single(page.Friends);
    }
}
