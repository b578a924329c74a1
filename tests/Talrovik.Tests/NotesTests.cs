using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>Notes, passwords, certificates, diaries, the security key and backup, against the stand-in.</summary>
public class NotesTests
{
    private static readonly string Url = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";

    private static async Task<string> GetAsync(string path)
    {
        using var http = new HttpClient();
        return await http.GetStringAsync(Url + path);
    }

    /// <summary>The program's ApiService carrying a fresh session of the user.</summary>
    private static async Task<ApiService> SessionAsync(string user = "demo")
    {
        var api = new ApiService(new AppConfigService());
        api.SetCookie((string)JsonNode.Parse(await GetAsync($"/standin/session?user={user}"))!["cookie"]!);
        return api;
    }

    private static NotesService Notes(ApiService api) => new(api, new AuthService(api, new SettingsService(), new CacheService()));

    private static SecurityKeyService Keys(ApiService api) =>
        new(api, new AuthService(api, new SettingsService(), new CacheService()), new SettingsService(), new AppConfigService());

    [Fact]
    public async Task NotesAreCreatedListedSearchedFilteredPagedEditedViewedAndDeleted()
    {
        var notes = Notes(await SessionAsync());
        var tag = Guid.NewGuid().ToString("N")[..10];
        for (var i = 0; i < 30; i++)
        {
            Assert.True(await notes.CreateNoteAsync("", $"filler {tag} {i}", -15));
        }
        var editor = new NoteEditorDialogViewModel(notes);
        await editor.InitializeForCreateAsync();
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("内容不能为空", editor.ErrorMessage);
        editor.Content = $"note {tag}\nbody";
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.True(editor.DialogResult);

        var list = new NotesViewModel(notes);
        await list.InitializeAsync();
        Assert.Equal(30, list.Notes.Count);
        await list.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(Math.Min(60, list.TotalCount), list.Notes.Count);
        var note = list.Notes.Single(n => n.Info!.Title == $"note {tag}");
        Assert.Equal(editor.SelectedCategory!.Name, note.Info!.CategoryName);
        list.SearchKeyword = tag;
        await list.SearchCommand.ExecuteAsync(null);
        Assert.Equal((31, 30, note.Id), (list.TotalCount, list.Notes.Count, list.Notes[0].Id));
        list.SelectedCategory = list.Categories.Single(c => c.Cid == note.Info.Cid);
        await list.FilterByCategoryCommand.ExecuteAsync(null);
        Assert.Contains(list.Notes, n => n.Info!.Nid == note.Info.Nid);
        Assert.All(list.Notes, n => Assert.Equal(note.Info.Cid, n.Info!.Cid));

        var edit = new NoteEditorDialogViewModel(notes);
        await edit.InitializeForEditAsync(note.Id);
        edit.Content += " edited";
        await edit.SaveCommand.ExecuteAsync(null);
        var detail = new NoteDetailDialogViewModel(notes);
        await detail.InitializeAsync(note.Id, note.UserId);
        Assert.Equal($"note {tag}\nbody edited", detail.Note!.Info!.Content);
        Assert.Equal(note.Info.Cid, detail.Note.Info.Cid);
        Assert.True(await notes.DeleteNoteAsync(note.Id));
        await detail.InitializeAsync(note.Id, note.UserId);
        Assert.Contains("已删除", detail.ErrorMessage);
    }

    [Fact]
    public async Task PasswordsAreListedFilteredStarredShownAndDeleted()
    {
        var api = await SessionAsync();
        var starred = (string)JsonNode.Parse(await GetAsync("/standin/vault_add?user=demo&starred=1"))!["id"]!;
        var plain = (string)JsonNode.Parse(await GetAsync("/standin/vault_add?user=demo"))!["id"]!;
        var service = new CredentialsService(api);
        var vm = new CredentialsViewModel(service, new FakeDialogs());
        await vm.LoadPasswordsCommand.ExecuteAsync(null);
        var item = vm.Passwords.Single(p => p.Id == plain);
        Assert.Equal($"密码 {plain[..8]}...", item.DecryptedTitle);
        vm.ShowOnlyStarred = true;
        await vm.ToggleStarredFilterCommand.ExecuteAsync(null);
        Assert.Contains(vm.Passwords, p => p.Id == starred);
        Assert.All(vm.Passwords, p => Assert.True(p.Starred));

        await vm.TogglePasswordStarCommand.ExecuteAsync(item);
        var detail = new PasswordDetailViewModel(service, new FakeDialogs());
        await detail.InitializeAsync(item);
        Assert.True(detail.Starred);
        Assert.Equal(plain, detail.Id);
        await vm.DeletePasswordCommand.ExecuteAsync(item);
        Assert.Null(await service.GetPasswordDetailAsync(plain));
    }

    [Fact]
    public async Task CertificatesAreAddedShownEditedAndDeleted()
    {
        var service = new CredentialsService(await SessionAsync());
        var dialogs = new FakeDialogs();
        var vm = new CredentialsViewModel(service, dialogs);
        await vm.AddCertificateCommand.ExecuteAsync(null);
        Assert.Equal("添加成功", dialogs.Shown.Single().Title);
        var card = vm.Certificates.OrderByDescending(c => c.Id).First();
        Assert.Equal("驾驶证", card.TypeName);

        var detail = new CertificateDetailViewModel(service);
        await detail.InitializeAsync(card);
        detail.ShowName = "Zhang San";
        detail.Number = "D" + card.Id;
        Assert.True((await detail.PerformSaveAsync()).Success);
        Assert.Equal("D" + card.Id, (await service.GetCertificateDetailAsync(card.Id))!.Data!.Number);
        Assert.True((await detail.PerformDeleteAsync()).Success);
        await vm.RefreshCertificatesCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.Certificates, c => c.Id == card.Id);
    }

    [Fact]
    public async Task DiariesAreWrittenListedShownInFullEditedAndDeleted()
    {
        var api = await SessionAsync();
        var service = new CredentialsService(api);
        var tag = Guid.NewGuid().ToString("N")[..10];
        var editor = new DiaryEditorDialogViewModel(service);
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("日记内容不能为空", editor.ErrorMessage);
        editor.Content = $"day {tag}\nwent out";
        editor.Tags = "walk, sun";
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.True(editor.DialogResult);

        var dialogs = new FakeDialogs();
        var vm = new CredentialsViewModel(service, dialogs);
        await vm.LoadDiariesCommand.ExecuteAsync(null);
        var diary = vm.Diaries.Single(d => d.Info!.Subject == $"day {tag}");
        Assert.Equal(new[] { "walk", "sun" }, diary.Info!.TagsList);
        var detail = new DiaryDetailViewModel(Notes(api), dialogs);
        await detail.InitializeAsync(diary);
        Assert.Equal($"day {tag}\nwent out", detail.HtmlContent);

        detail.Subject = $"trip {tag}";
        detail.HtmlContent = "<p>by the sea</p>";
        detail.Tags = "sea";
        await detail.SaveCommand.ExecuteAsync(null);
        await detail.InitializeAsync(diary);
        Assert.Equal(($"trip {tag}", "<p>by the sea</p>", "sea"), (detail.Subject, detail.HtmlContent, detail.Tags));
        await vm.DeleteDiaryCommand.ExecuteAsync(diary);
        Assert.Equal(new[] { "保存成功", "删除成功" }, dialogs.Shown.Select(s => s.Title));
        Assert.False((await Notes(api).GetDiaryDetailAsync(diary.Info.DiaryId))!.State);
    }

    [Fact]
    public async Task TheSecurityKeyOpensOnlyWithTheRightKey()
    {
        await GetAsync("/standin/security_key?user=friend&key=246810&columns=note,credentials");
        var keys = Keys(await SessionAsync("friend"));
        Assert.True(await keys.JudgeNeedCheckSecurityPassword("note"));
        var dialog = new SecurityKeyInputDialogViewModel(keys);
        var opened = false;
        dialog.OnVerifySuccess = _ => opened = true;

        dialog.Password = "135790";
        await Until(() => dialog.ErrorMessage.Length > 0);
        Assert.Equal(("密钥错误，还可以尝试 4 次", ""), (dialog.ErrorMessage, dialog.Password));
        Assert.True(keys.IsTokenExpired());
        dialog.ForgetKeyCommand.Execute(null);
        Assert.EndsWith("客服重置安全密钥", dialog.ErrorMessage);
        dialog.Password = "246810";
        await Until(() => opened);
        Assert.False(keys.NeedVerifyAgain || keys.IsTokenExpired());
        Assert.False(await keys.JudgeNeedCheckSecurityPassword("credentials"));
    }

    [Fact]
    public async Task TheKeyDialogChecksTheInputAndCountsFailures()
    {
        await GetAsync("/standin/security_key?user=friend&key=246810&columns=note");
        var dialog = new SecurityKeyInputDialogViewModel(Keys(await SessionAsync("friend")));
        foreach (var (input, message) in new[] { ("", "请输入安全密钥"), ("12345", "安全密钥必须是6位数字"), ("12a45b", "安全密钥只能包含数字") })
        {
            dialog.Password = input;
            await dialog.VerifyCommand.ExecuteAsync(null);
            Assert.Equal(message, dialog.ErrorMessage);
        }
        for (var i = 1; i <= 5; i++)
        {
            dialog.Password = "000000";
            await Until(() => dialog.ErrorCount == i && !dialog.IsVerifying);
        }
        Assert.Equal("密钥错误次数过多，请稍后再试", dialog.ErrorMessage);
    }

    /// <summary>BackupService joined as the program joins it; uploads take the signed-in user from the app's AuthService.</summary>
    private static async Task<(BackupService Backup, FileService Files)> BackupAsync()
    {
        var api = await SessionAsync();
        await ((AuthService)App.GetService<IAuthService>()!).SaveUserInfoAsync(new UserInfo { UserId = "100001", UserName = "demo" });
        var settings = new SettingsService();
        var files = new FileService(api, new AuthService(api, settings, new CacheService()), App.GetService<IPerformanceMonitorService>()!, new AppConfigService());
        return (new BackupService(settings, files, new FileRatingService(settings), new PinnedFilesService(settings, api), api,
            new UploadService(api, new AppConfigService())), files);
    }

    /// <summary>A folder with a text file and a binary one, named uniquely.</summary>
    private static string NewFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bk" + Guid.NewGuid().ToString("N")[..10])).FullName;
        File.WriteAllText(Path.Combine(folder, "日记.txt"), "备份 " + folder);
        File.WriteAllBytes(Path.Combine(folder, "data.bin"), Enumerable.Range(0, 70000).Select(i => (byte)(i * 7 + folder.Length)).ToArray());
        return folder;
    }

    private static void AssertSameFiles(string expected, string actual) =>
        Assert.All(Directory.GetFiles(expected, "*", SearchOption.AllDirectories),
            f => Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(actual, Path.GetRelativePath(expected, f)))));

    [Fact]
    public async Task BackupListsShowEachCategorysEntries()
    {
        var name = "c" + Guid.NewGuid().ToString("N")[..8];
        await GetAsync($"/standin/backup_item?user=demo&category=contacts&name={name}&detail=13900000001");
        await GetAsync($"/standin/backup_item?user=demo&category=bookmarks&name={name}&detail=https://example.org/");
        var vm = new BackupViewModel((await BackupAsync()).Backup, new FakeDialogs(), App.GetService<INotificationService>()!);
        vm.SelectedCategory = vm.Categories.Single(c => c.Key == "contacts");
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("13900000001", vm.CloudBackupRecords.Single(r => r.Name == name).SubText);
        vm.SelectedCategory = vm.Categories.Single(c => c.Key == "bookmarks");
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("https://example.org/", vm.CloudBackupRecords.Single(r => r.Name == name).SubText);
        Assert.EndsWith($" · {vm.CloudBackupRecords.Count}项", vm.SelectedCategory.LastBackupInfo);
    }

    [Fact]
    public async Task AFolderSyncedToTheCloudComesBackEqual()
    {
        var (backup, _) = await BackupAsync();
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "子目录")).FullName, "inner.txt"), "inner");
        var (done, total, _) = await backup.BackupFolderAsync(folder);
        Assert.Equal((3, 3), (done, total));
        var item = (await backup.GetFolderBackupFilesAsync()).Data!.Single(i => i.Name == Path.GetFileName(folder));
        var record = (await backup.GetBackupRecordListAsync(BackupType.Folder, 0, 100)).Data!
            .First(r => Newtonsoft.Json.Linq.JObject.Parse(r.RecordContent!)["cloudFolderCid"]?.ToString() == item.Id);

        var target = Directory.CreateTempSubdirectory().FullName;
        var (success, count, localPath, error) = await backup.DownloadBackupFromCloudAsync(record.Id, target);
        Assert.True(success, error);
        Assert.Equal(3, count);
        AssertSameFiles(folder, localPath);
    }

    [Fact]
    public async Task LocalBackupsSyncToTheCloudAndBackOnlyOnce()
    {
        var (backup, _) = await BackupAsync();
        var folder = NewFolder();
        var name = Path.GetFileName(folder);
        Assert.True((await backup.FullBackupAsync(folder, name)).success);
        var backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lanmeTro", "backups", name);
        // An upload cancelled before its files go up uploads none of them and records nothing.
        Assert.False((await backup.UploadBackupToCloudAsync(Directory.GetDirectories(backups).Single(), name, FileBackupType.Full, null, null, new CancellationToken(true))).success);
        await Task.Delay(1100);
        var (_, uploaded, skipped, _) = await backup.SyncLocalToCloudAsync(name);
        Assert.Equal((1, 0), (uploaded, skipped));
        (_, uploaded, skipped, _) = await backup.SyncLocalToCloudAsync(name);
        Assert.Equal((0, 1), (uploaded, skipped));
        Assert.Equal(0, (await backup.SyncCloudToLocalAsync(name)).downloadedCount);

        // Another machine, without the local folder, fetches the backup once.
        var local = Directory.GetParent(Directory.GetDirectories(backups).Single())!;
        local.Delete(true);
        Assert.Equal(1, (await backup.SyncCloudToLocalAsync(name)).downloadedCount);
        Assert.Equal(0, (await backup.SyncCloudToLocalAsync(name)).downloadedCount);
        AssertSameFiles(folder, Assert.Single(local.GetDirectories("downloaded_*")).FullName);
    }

    [Fact]
    public async Task AnIncrementalAutomaticBackupUploadsTheFirstFullRunThenOnlyChanges()
    {
        var (backup, _) = await BackupAsync();
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "子目录")).FullName, "inner.txt"), "inner");
        var config = new AutoBackupConfig { FolderPaths = { folder }, BackupType = FileBackupType.Incremental };
        async Task<int> RecordsAsync() => (await backup.GetBackupRecordListAsync(BackupType.Folder, 0, 100)).Data!
            .Count(r => r.RecordContent!.Contains(Path.GetFileName(folder)));
        async Task RunAsync(int records)
        {
            var (success, done, failed, error) = await backup.ExecuteAutoBackupAsync(config);
            Assert.Equal((true, 1, 0, ""), (success, done, failed, error));
            Assert.Equal(records, await RecordsAsync());
            await Task.Delay(1100);
        }
        await RunAsync(1);
        await RunAsync(1);
        // The change lies in a subfolder that the full backup's cloud folder already holds.
        File.WriteAllText(Path.Combine(folder, "子目录", "inner.txt"), "changed");
        await RunAsync(2);
        Assert.Contains((await backup.GetBackupRecordListAsync(BackupType.Folder, 0, 100)).Data!,
            r => r.RecordContent!.Contains(Path.GetFileName(folder)) && r.RecordContent.Contains("\"successCount\":1"));
        await backup.SaveAutoBackupConfigAsync(new AutoBackupConfig());
    }

    [Fact]
    public async Task TheSchedulerRunsTheAutomaticBackupWhenItIsDue()
    {
        var (backup, files) = await BackupAsync();
        var folder = NewFolder();
        var config = new AutoBackupConfig { IsEnabled = true, FolderPaths = { folder }, BackupHour = 3, NextBackupTime = DateTime.Now };
        Assert.True(await backup.SaveAutoBackupConfigAsync(config));
        var scheduler = new AutoBackupScheduler(backup);
        await scheduler.StartAsync();
        await Until(() => backup.LoadAutoBackupConfigAsync().Result.TotalBackupCount == 1, 300);
        await scheduler.StopAsync();
        var saved = await backup.LoadAutoBackupConfigAsync();
        Assert.Equal(DateTime.Today.AddDays(DateTime.Now.Hour < 3 ? 0 : 1).AddHours(3), saved.NextBackupTime);
        saved.IsEnabled = false;
        await backup.SaveAutoBackupConfigAsync(saved);

        var root = (await files.GetFileListAsync("0", 0, 1000)).Data!.Files.Single(f => f.IsDirectory && f.FileName == "Backups");
        var run = (await files.GetFileListAsync(root.FileId, 0, 1000)).Data!.Files.Single(f => f.FileName.StartsWith(Path.GetFileName(folder) + "_full_"));
        var cloud = (await files.GetFileListAsync(run.FileId)).Data!.Files;
        Assert.Equal(new[] { "data.bin", "日记.txt" }, cloud.Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public async Task TheSchedulerWorksOutTheNextRunFromTheConfiguredInterval()
    {
        var (backup, _) = await BackupAsync();
        var now = DateTime.Now;
        var inThreeDays = now.AddDays(3);
        foreach (var (config, check) in new (AutoBackupConfig, Action<DateTime>)[]
        {
            (new() { Frequency = BackupFrequency.Daily, BackupHour = now.AddMinutes(-5).Hour, BackupMinute = now.AddMinutes(-5).Minute },
                next => Assert.Equal(now.AddMinutes(-5).AddDays(1).ToString("yyyy-MM-dd HH:mm"), next.ToString("yyyy-MM-dd HH:mm"))),
            (new() { Frequency = BackupFrequency.Weekly, DayOfWeek = (int)inThreeDays.DayOfWeek, BackupHour = 12 },
                next => Assert.Equal(inThreeDays.Date.AddHours(12), next)),
            (new() { Frequency = BackupFrequency.Monthly, DayOfMonth = 31, BackupHour = 12 },
                next => Assert.True(next > now && next < now.AddMonths(2) && next.Day == DateTime.DaysInMonth(next.Year, next.Month) && next.Hour == 12))
        })
        {
            config.IsEnabled = true;
            config.FolderPaths.Add(Path.GetTempPath());
            await backup.SaveAutoBackupConfigAsync(config);
            var scheduler = new AutoBackupScheduler(backup);
            await scheduler.StartAsync();
            await Until(() => scheduler.CurrentConfig?.NextBackupTime != null);
            check(scheduler.CurrentConfig!.NextBackupTime!.Value);
            await scheduler.StopAsync();
        }
        await backup.SaveAutoBackupConfigAsync(new AutoBackupConfig());
    }

    [Fact]
    public void FlatNoteListsMapOntoTheNestedShape()
    {
        var response = JsonConvert.DeserializeObject<NoteFlatListResponse>(
            """{"state":true,"data":{"count":2,"list":[{"nid":"12","uid":"7","cid":"3","title":"t","is_msg":"2","is_public":"1"},{"nid":"x","is_msg":"1"}]}}""")!
            .ToNoteListResponse();
        var (first, second) = (response.Data!.List![0], response.Data.List[1]);
        Assert.Equal((true, 2), (response.State, response.Data.Count));
        Assert.Equal((12L, 7L, 2, 1, "3", "t"), (first.Id, first.UserId, first.Type, first.IsPublic, first.Info!.Cid, first.Info.Title));
        Assert.Equal((0L, 0), (second.Id, second.Type));
    }

    [Fact]
    public void DiaryTagsAndCertificateFieldsAreReadFromTheirJsonText()
    {
        Assert.Equal(new[] { "a", "b" }, new DiaryInfo { Tags = """["a","b"]""" }.TagsList);
        Assert.Equal(new[] { "plain" }, new DiaryInfo { Tags = "plain" }.TagsList);
        Assert.Empty(new DiaryInfo { Tags = " " }.TagsList);
        Assert.Equal("", new DiaryInfo().FormattedUserTime);

        Assert.Equal("x", new CertificateItem { RawFields = "[{\"key\":\"00001\",\"data\":\"x\"}]" }.Fields["00001"]);
        Assert.Equal("3", JsonConvert.DeserializeObject<CertificateItem>("""{"fields":[{"key":"k","data":3}]}""")!.Fields["k"]);
        Assert.Empty(new CertificateItem { RawFields = "{}" }.Fields);
        Assert.Empty(new CertificateItem { RawFields = "[{" }.Fields);
    }

    private static async Task Until(Func<bool> condition, int tries = 100)
    {
        for (var i = 0; i < tries && !condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }
}
