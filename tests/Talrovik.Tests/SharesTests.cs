using System.Text.Json.Nodes;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Services.Platform;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>
/// Share links, received shares and family shares against the stand-in: demo shares, friend
/// receives and joins, each signed in on an ApiService of its own; every test shares a new folder.
/// </summary>
public class SharesTests
{
    private static readonly string StandIn = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";
    private static readonly HttpClient Plain = new();

    private sealed record User(ShareService Shares, FileService Files, FamilyShareService Family);

    private static async Task<JsonNode> StandInAsync(string path, HttpContent? body = null) => JsonNode.Parse(body == null
        ? await Plain.GetStringAsync(StandIn + path)
        : await (await Plain.PostAsync(StandIn + path, body)).Content.ReadAsStringAsync())!;

    private static async Task<User> SignInAsync(string name)
    {
        var api = new ApiService(new AppConfigService());
        api.SetCookie((string)(await StandInAsync($"/standin/session?user={name}"))["cookie"]!);
        var auth = App.GetService<IAuthService>()!;
        return new User(new ShareService(api, auth), new FileService(api, auth, App.GetService<IPerformanceMonitorService>()!, new AppConfigService()),
            new FamilyShareService(api));
    }

    /// <summary>Puts a file into a user's tree (making its folders); answers its folder's id.</summary>
    private static async Task<string> PutAsync(string user, string path, string text = "x") =>
        (string)(await StandInAsync($"/standin/put?user={user}&path={Uri.EscapeDataString(path)}", new StringContent(text)))["cid"]!;

    private static string NewRoot() => "/s" + Guid.NewGuid().ToString("N")[..10];

    private static async Task<string[]> NamesAsync(User user, string folderId) =>
        (await user.Files.GetFileListAsync(folderId, 0, 100, "file_name", true)).Data!.Files.Select(f => f.FileName).ToArray();

    /// <summary>Demo shares a.txt and the folder sub (with b.txt) of a new folder through the create dialog.</summary>
    private static async Task<CreateShareDialogViewModel> CreateShareAsync(User demo, string code = "ab12", int durationIndex = 2, int limit = 0)
    {
        var root = NewRoot();
        var folder = await PutAsync("demo", root + "/a.txt", "hello");
        await PutAsync("demo", root + "/sub/b.txt", "world");
        var files = (await demo.Files.GetFileListAsync(folder, 0, 100, "file_name", true)).Data!.Files;
        var dialog = new CreateShareDialogViewModel(demo.Shares, files)
            { ReceiveCode = code, SelectedDurationIndex = durationIndex, HasReceiveLimit = limit > 0, ReceiveUserLimit = limit, AutoRenewal = limit > 0 };
        await dialog.CreateCommand.ExecuteAsync(null);
        return dialog;
    }

    private static async Task<ShareItem> MineAsync(User user, string code)
    {
        var list = new ShareListViewModel(user.Shares);
        await list.LoadSharesCommand.ExecuteAsync(null);
        while (list.Shares.All(s => s.ShareCode != code) && list.CurrentPage < list.TotalPages)
        {
            await list.NextPageCommand.ExecuteAsync(null);
        }
        return list.Shares.Single(s => s.ShareCode == code);
    }

    [Fact]
    public async Task CreateAShareWithOwnCodeAndExpiryAndCopyItsLink()
    {
        var demo = await SignInAsync("demo");
        var dialog = await CreateShareAsync(demo, "Ab12", 3, limit: 3);
        Assert.True(dialog.IsShareCreated, dialog.ErrorMessage);
        var share = dialog.CreatedShare!;
        var listed = await MineAsync(demo, share.ShareCode);
        Assert.Equal((3, true), (listed.ReceiveUserLimit, listed.AutoRenewal));
        Assert.Equal("Ab12", dialog.ReceiveCode);
        Assert.InRange((share.ExpireTime - DateTime.UtcNow).TotalDays, 14.9, 15.1);
        Assert.Equal($"链接: {share.ShareUrl}\n提取码: Ab12", dialog.CopyText);

        var link = new ClipboardLinkHandler().ProcessClipboardText(dialog.CopyText)!;
        Assert.Equal((LinkType.Share115, share.ShareCode, (string?)null), (link.Type, link.ShareCode, link.Password));
    }

    [Fact]
    public async Task CodesAndExpiryChoicesAreChecked()
    {
        var demo = await SignInAsync("demo");
        var shortCode = new CreateShareDialogViewModel(demo.Shares, new List<FileNode> { new() { FileId = "1" } }) { ReceiveCode = "ab1" };
        await shortCode.CreateCommand.ExecuteAsync(null);
        Assert.Equal("提取码必须是4位数字或字母", shortCode.ErrorMessage);
        var outOfRange = await CreateShareAsync(demo, durationIndex: 5);
        Assert.False(outOfRange.IsShareCreated);
        Assert.StartsWith("创建分享异常", outOfRange.ErrorMessage);

        // The settings dialog starts at the share's duration; one it does not offer (a long-term
        // link) falls back to 7 days.
        var share = await MineAsync(demo, (await CreateShareAsync(demo, durationIndex: 3)).CreatedShare!.ShareCode);
        Assert.Equal(3, new ShareSettingsDialogViewModel(demo.Shares, share).SelectedDurationIndex);
        var list = new ShareListViewModel(demo.Shares);
        await list.SetLongTermLinkCommand.ExecuteAsync(share);
        share = await MineAsync(demo, share.ShareCode);
        Assert.Equal((DateTime.MaxValue, "正常"), (share.ExpireTime, share.StatusText));
        Assert.Equal(2, new ShareSettingsDialogViewModel(demo.Shares, share).SelectedDurationIndex);
    }

    [Fact]
    public async Task MySharesPageSettingsCancelReshareAndDetail()
    {
        var demo = await SignInAsync("demo");
        var dialog = await CreateShareAsync(demo);
        var code = dialog.CreatedShare!.ShareCode;
        var list = new ShareListViewModel(demo.Shares);
        await list.LoadSharesCommand.ExecuteAsync(null);
        for (var more = 41 - list.TotalCount; more > 0; more--)
        {
            await demo.Shares.CreateShareAsync(new List<string> { dialog.SelectedFiles.First(f => !f.IsDirectory).FileId }, "zz99");
        }
        await list.RefreshCommand.ExecuteAsync(null);
        Assert.Equal((40, (list.TotalCount + 39) / 40), (list.Shares.Count, list.TotalPages));
        await list.NextPageCommand.ExecuteAsync(null);
        Assert.Equal((2, Math.Min(40, list.TotalCount - 40)), (list.CurrentPage, list.Shares.Count));

        var share = await MineAsync(demo, code);
        await new ShareSettingsDialogViewModel(demo.Shares, share) { ReceiveCode = "cd34", SelectedDurationIndex = 4, SkipLogin = true, HasReceiveLimit = true, ReceiveUserLimit = 5, AutoRenewal = true }
            .SaveCommand.ExecuteAsync(null);
        share = await MineAsync(demo, code);
        Assert.Equal(("cd34", 30, true, 5, true), (share.ReceiveCode, share.ShareDuration, share.SkipLoginDown, share.ReceiveUserLimit, share.AutoRenewal));
        Assert.InRange((share.ExpireTime - DateTime.UtcNow).TotalDays, 29.9, 30.1);

        // One's own link goes through the clipboard monitor, which then opens no receive dialog for it.
        await list.CopyLinkCommand.ExecuteAsync(share);
        Assert.Equal($"分享链接: {share.ShareUrl}\n提取码: cd34", App.GetService<IClipboardMonitorService>()!.GetCurrentText());
        await list.CancelShareCommand.ExecuteAsync(share);
        Assert.Equal("已取消", (await MineAsync(demo, code)).StatusText);
        await list.ShareCommand.ExecuteAsync(share);
        Assert.True((await MineAsync(demo, code)).IsActive);

        Assert.True((await (await SignInAsync("friend")).Shares.CheckReceiveShareAsync(code, "cd34")).Success);
        // The detail loads itself; a refresh while that load runs would fill the lists twice here,
        // where no UI thread keeps the two loads apart.
        var detail = new ShareDetailViewModel(demo.Shares, share);
        for (var wait = 0; wait < 50 && detail.IsLoading; wait++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(new[] { ("a.txt", false), ("sub", true) }, detail.FileList.Select(f => (f.FileName, f.IsDirectory)).Order().ToArray());
        Assert.Equal(("friend", 1), (Assert.Single(detail.AccessUserList).UserName, detail.VisitCount));
    }

    [Fact]
    public async Task ReceiveByLinkAndCodeThenReceivedSharesAndRecentReceive()
    {
        var share = (await CreateShareAsync(await SignInAsync("demo"), "ef56")).CreatedShare!;
        var friend = await SignInAsync("friend");
        var (target, other) = (await PutAsync("friend", NewRoot() + "/keep.txt"), await PutAsync("friend", NewRoot() + "/keep.txt"));

        var dialog = new ReceiveShareDialogViewModel(friend.Shares, friend.Files);
        bool? completed = null;
        dialog.ReceiveCompleted += (_, ok) => completed = ok;
        await dialog.InitializeAsync(new ClipboardLinkHandler().ProcessClipboardText(share.ShareUrl)!.ShareCode!);
        Assert.True(dialog.RequirePassword);
        dialog.InputPassword = "EF56";
        await dialog.VerifyPasswordCommand.ExecuteAsync(null);
        Assert.Equal((true, false, "需要验证"), (dialog.RequirePassword, dialog.CanReceive, dialog.ShareTitle));
        dialog.InputPassword = "ef56";
        await dialog.VerifyPasswordCommand.ExecuteAsync(null);
        Assert.Equal((false, true), (dialog.RequirePassword, dialog.CanReceive));
        dialog.SelectedFolderId = target;
        await dialog.ReceiveCommand.ExecuteAsync(null);
        Assert.True(completed);
        Assert.Equal(new[] { "sub", "a.txt", "keep.txt" }, await NamesAsync(friend, target));

        var received = new ReceivedShareViewModel(friend.Shares) { SaveDirectoryId = other };
        await received.InitializeAsync();
        var item = received.ReceivedShares.First(r => r.ShareCode == share.ShareCode);
        Assert.Equal("demo", item.FromUser);
        await received.SaveToMyFilesCommand.ExecuteAsync(item);
        Assert.Equal(new[] { "sub", "a.txt", "keep.txt" }, await NamesAsync(friend, other));
        var count = received.ReceivedShares.Count;
        received.RemoveCommand.Execute(received.ReceivedShares[0]);
        Assert.Equal((count - 1, count - 1), (received.ReceivedShares.Count, received.TotalCount));
        await received.ClearAllCommand.ExecuteAsync(null);
        await received.RefreshCommand.ExecuteAsync(null);
        Assert.Empty(received.ReceivedShares);

        var recent = new RecentReceiveViewModel(friend.Files);
        await recent.InitializeAsync();
        Assert.Equal(new[] { ("sub", true), ("a.txt", false) }, recent.Files.Take(2).Select(f => (f.FileName, f.IsDirectory)));
    }

    /// <summary>Demo's new family share of a folder holding top.txt, album/deep.txt and extra more files, with friend joined by an invite.</summary>
    private static async Task<(string ShareId, string InviteCode)> FamilyShareAsync(User demo, int extra = 0)
    {
        var root = NewRoot();
        await PutAsync("demo", root + "/top.txt");
        await PutAsync("demo", root + "/album/deep.txt");
        for (var i = 0; i < extra; i++)
        {
            await PutAsync("demo", $"{root}/{i}.txt");
        }
        var shareId = (string)(await StandInAsync($"/standin/family-share?user=demo&path={root}"))["share_id"]!;
        var code = (await demo.Family.CreateInviteLinkAsync(shareId)).Data!.InviteCode;
        Assert.True((bool)(await StandInAsync($"/standin/family-join?user=friend&code={code}"))["state"]!);
        return (shareId, code);
    }

    [Fact]
    public async Task FamilyShareMineAndOthersBrowseCopyAndCancel()
    {
        var (demo, friend, dialogs) = (await SignInAsync("demo"), await SignInAsync("friend"), new FakeDialogs());
        var (shareId, _) = await FamilyShareAsync(demo);
        var mine = new FamilyShareViewModel(demo.Family, dialogs, demo.Files);
        await mine.ShowMyShareCommand.ExecuteAsync(null);
        var item = mine.ShareItems.Single(s => s.ShareID == shareId);
        var others = new FamilyShareViewModel(friend.Family, dialogs, friend.Files);
        await others.ShowOthersShareCommand.ExecuteAsync(null);
        var theirs = others.ShareItems.Single(s => s.ShareID == shareId);
        Assert.Equal((FamilyShareType.Mine, FamilyShareType.Others, "demo", 2), (item.ShareType, theirs.ShareType, theirs.ShareUserName, theirs.FileCount));
        // A share left before its details arrive gets none of them shown.
        mine.SelectedShareItem = item;
        mine.SelectedShareItem = null;
        await Task.Delay(1000);
        Assert.Equal((null, null), (mine.ShareInfoDetail, mine.Statistics));

        (string Id, string Name, string Folder, FamilyShareType Type) open = default;
        others.SharedFolderBrowserRequested += (_, e) => open = e;
        await others.OpenShareFolderCommand.ExecuteAsync(theirs);
        var browser = new SharedFolderBrowserViewModel(open.Id, open.Name, open.Folder, open.Type, friend.Family, App.GetService<IFileOpenService>()!,
            dialogs, friend.Files, App.GetService<ITransferService>()!, App.GetService<ISettingsService>()!);
        await browser.InitializeAsync();
        Assert.Equal(new[] { ("album", true, 0L), ("top.txt", false, 1L) }, browser.Files.Select(f => (f.FileName, f.IsDirectory, f.FileSize)));
        await browser.OpenFileCommand.ExecuteAsync(browser.Files[0]);
        Assert.Equal((true, "deep.txt"), (browser.CanGoBack, Assert.Single(browser.Files).FileName));
        var deep = (await friend.Files.GetDownloadUrlAsync(browser.Files[0].PickCode)).Data!;
        Assert.Equal("x", await new HttpClient().GetStringAsync(deep));
        browser.SelectedFile = browser.Files[0];
        dialogs.Folder = await PutAsync("friend", NewRoot() + "/keep.txt");
        await browser.CopyToMyFilesCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "deep.txt", "keep.txt" }, await NamesAsync(friend, dialogs.Folder));

        // Copying a whole share takes every page of its folder and says how it went.
        var (bigId, _) = await FamilyShareAsync(demo, extra: 100);
        await others.RefreshCommand.ExecuteAsync(null);
        dialogs.Folder = await PutAsync("friend", NewRoot() + "/keep.txt");
        await others.CopyToMyFilesCommand.ExecuteAsync(others.ShareItems.Single(s => s.ShareID == bigId));
        Assert.Equal(103, (await friend.Files.GetFileListAsync(dialogs.Folder, 0, 200)).Data!.Files.Count);
        Assert.Equal("复制成功", dialogs.Shown[^1].Title);

        await mine.CancelShareCommand.ExecuteAsync(item);
        await others.RefreshCommand.ExecuteAsync(null);
        Assert.DoesNotContain(others.ShareItems, s => s.ShareID == shareId);
        await others.CopyToMyFilesCommand.ExecuteAsync(theirs);
        Assert.Equal("复制失败", dialogs.Shown[^1].Title);
        var signedOut = new FamilyShareViewModel(new FamilyShareService(new ApiService(new AppConfigService())), dialogs, friend.Files);
        await signedOut.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("加载失败", dialogs.Shown[^1].Title);
    }

    [Fact]
    public async Task FamilyManagementMembersPermissionsInviteAndActivities()
    {
        var (demo, friend, dialogs) = (await SignInAsync("demo"), await SignInAsync("friend"), new FakeDialogs());
        var (shareId, firstCode) = await FamilyShareAsync(demo);
        var manage = new FamilyShareManagementViewModel(new FamilyShareItem { ShareID = shareId }, demo.Family, dialogs);
        Avalonia.Skia.SkiaPlatform.Initialize(); // the QR code is a bitmap
        await manage.CreateInviteLinkCommand.ExecuteAsync(null);
        Assert.NotEqual(firstCode, manage.CurrentInviteCode);
        Assert.EndsWith("invite_code=" + manage.CurrentInviteCode, manage.CurrentInviteUrl);
        Assert.True(manage.CurrentInviteLink && manage.InviteQrCode!.PixelSize.Width > 0);
        await manage.InitializeAsync();
        var member = manage.Members.Single(m => m.UserId == "100002");
        Assert.Equal(("friend", "成员", "预览、上传、下载、复制"), (member.UserName, member.RoleText, member.PermissionText));

        dialogs.Input = "1,4";
        await manage.EditPermissionCommand.ExecuteAsync(member);
        Assert.Equal("预览、下载", manage.Members.Single(m => m.UserId == "100002").PermissionText);
        var browser = new SharedFolderBrowserViewModel(shareId, "", "0", FamilyShareType.Others, friend.Family, App.GetService<IFileOpenService>()!,
            dialogs, friend.Files, App.GetService<ITransferService>()!, App.GetService<ISettingsService>()!);
        await browser.InitializeAsync();
        (browser.SelectedFile, dialogs.Folder) = (browser.Files[1], "0");
        await browser.CopyToMyFilesCommand.ExecuteAsync(null);
        Assert.Equal("没有复制权限", dialogs.Shown.Last().Message);

        await manage.RemoveMemberCommand.ExecuteAsync(manage.Members.Single(m => m.IsCreator));
        Assert.Equal(("不能移除创建者", 2), (dialogs.Shown.Last().Message, manage.Members.Count));
        dialogs.Confirm = false;
        await manage.RemoveMemberCommand.ExecuteAsync(manage.Members.Single(m => m.UserId == "100002"));
        Assert.Equal(2, manage.Members.Count);
        dialogs.Confirm = true;
        await manage.RemoveMemberCommand.ExecuteAsync(manage.Members.Single(m => m.UserId == "100002"));
        Assert.True(Assert.Single(manage.Members).IsCreator);
        await manage.RefreshActivitiesCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "移除了成员 friend", "修改了 friend 的权限", "生成了邀请链接", "通过邀请加入了共享", "生成了邀请链接", "创建了共享" },
            manage.Activities.Select(a => a.ActionDetail));
    }
}
