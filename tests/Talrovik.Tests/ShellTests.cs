using System.IO.Pipes;
using System.Reflection;
using Avalonia.Input;
using Talrovik.Helpers;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Services.Platform;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>The app shell: settings, shortcuts, context menu, second start, power, help, about, feedback.</summary>
public class ShellTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    private static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; wait < 50 && !condition(); wait++)
        {
            await Task.Delay(100);
        }
    }

    private static async Task<SettingsViewModel> OpenSettings()
    {
        var settings = App.GetService<SettingsViewModel>()!;
        await settings.InitializeAsync();
        return settings;
    }

    [Fact]
    public async Task AppliedSettingsAreReadBackOnTheNextStartAndResetRestoresTheDefaults()
    {
        var folder = Path.Combine(Path.GetTempPath(), "talrovik-downloads-" + Guid.NewGuid().ToString("N"));
        var settings = await OpenSettings();
        (settings.DownloadDirectory, settings.MaxConcurrentDownloads, settings.DownloadSpeedLimit, settings.SelectedTheme) = (folder, 7, 512, "暗色");
        await settings.ApplySettingsCommand.ExecuteAsync(null);

        var next = await OpenSettings();
        Assert.Equal((folder, 7, 512, "暗色"), (next.DownloadDirectory, next.MaxConcurrentDownloads, next.DownloadSpeedLimit, next.SelectedTheme));
        Assert.Equal("Dark", await App.GetService<ISettingsService>()!.GetSettingAsync<string>("Theme"));

        await next.ResetAllSettingsCommand.ExecuteAsync(null);
        var reset = await OpenSettings();
        Assert.Equal((3, 1024), (reset.MaxConcurrentDownloads, reset.DownloadSpeedLimit));
        Assert.NotEqual(folder, reset.DownloadDirectory);
    }

    [Fact]
    public async Task ClearingSearchHistoryInTheSettingsEmptiesTheStoredHistory()
    {
        var keyword = "shell-" + Guid.NewGuid().ToString("N")[..8];
        App.GetService<ISearchService>()!.AddSearchHistory(keyword);
        var settings = await OpenSettings();
        Assert.True(settings.SearchHistoryCount > 0);

        await settings.ClearSearchHistoryCommand.ExecuteAsync(null);

        Assert.DoesNotContain(keyword, new SearchService(new ApiService(new AppConfigService())).GetSearchHistory());
    }

    [Fact]
    public void ShortcutsMatchOnKeyAndOnlyCtrlAltShift()
    {
        var shortcuts = new KeyboardShortcutService();
        var fired = new List<ShortcutAction>();
        shortcuts.ShortcutTriggered += (_, action) => fired.Add(action);

        Assert.True(shortcuts.HandleKeyDown(Key.F5, KeyModifiers.None));
        Assert.True(shortcuts.HandleKeyDown(Key.R, KeyModifiers.Control | KeyModifiers.Meta));
        Assert.True(shortcuts.HandleKeyDown(Key.Left, KeyModifiers.Alt));
        Assert.False(shortcuts.HandleKeyDown(Key.F5, KeyModifiers.Shift));
        Assert.False(shortcuts.HandleKeyDown(Key.R, KeyModifiers.None));
        shortcuts.Enabled = false;
        Assert.False(shortcuts.HandleKeyDown(Key.F5, KeyModifiers.None));

        Assert.Equal(new[] { ShortcutAction.Refresh, ShortcutAction.Refresh, ShortcutAction.GoBack }, fired);
    }

    [Fact]
    public async Task AShortcutChangedInTheSettingsReplacesItsDefaultsOnTheNextStartUntilReset()
    {
        var store = App.GetService<ISettingsService>()!;
        var settings = await OpenSettings();
        var back = settings.KeyboardShortcuts.Single(s => s.Action == "后退");
        back.Shortcut = "Ctrl+Nothing";
        await settings.ApplySettingsCommand.ExecuteAsync(null);
        Assert.True(new KeyboardShortcutService(store).IsRegistered(Key.Left, KeyModifiers.Alt));

        back.Shortcut = "Ctrl+J";
        await settings.ApplySettingsCommand.ExecuteAsync(null);
        var next = await OpenSettings();
        Assert.Equal("Ctrl+J", next.KeyboardShortcuts.Single(s => s.Action == "后退").Shortcut);
        var started = new KeyboardShortcutService(store);
        var fired = new List<ShortcutAction>();
        started.ShortcutTriggered += (_, action) => fired.Add(action);
        Assert.True(started.HandleKeyDown(Key.J, KeyModifiers.Control));
        Assert.False(started.HandleKeyDown(Key.Left, KeyModifiers.Alt));
        Assert.Equal(new[] { ShortcutAction.GoBack }, fired);

        next.ResetDefaultShortcutsCommand.Execute(null);
        await next.ApplySettingsCommand.ExecuteAsync(null);
        Assert.True(new KeyboardShortcutService(store).IsRegistered(Key.Left, KeyModifiers.Alt));
    }

    [Fact]
    public async Task ContextMenuEntryIsWrittenForTheFileManagersAndRemovedAgain()
    {
        var dataHome = Directory.CreateTempSubdirectory("talrovik-data-").FullName;
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            var service = new FileAssociationService();
            Assert.True(await service.RegisterContextMenuAsync());
            Assert.True(await service.IsContextMenuRegisteredAsync());
            var action = File.ReadAllText(Path.Combine(dataHome, "file-manager", "actions", "talrovik-upload.desktop"));
            Assert.Matches("(?m)^Exec=\"[^\"]+\"( \"[^\"]+\")? %F$", action);
            Assert.True(File.GetUnixFileMode(Path.Combine(dataHome, "nautilus", "scripts", "压缩并上传")).HasFlag(UnixFileMode.UserExecute));

            Assert.True(await service.UnregisterContextMenuAsync());
            Assert.False(await service.IsContextMenuRegisteredAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        }
    }

    [Fact]
    public async Task ASecondStartIsHandedToTheRunningOneEvenWhenItWritesLate()
    {
        var program = typeof(App).Assembly.GetType("Talrovik.Program")!;
        var activations = 0;
        program.GetEvent("ActivationRequested")!.AddEventHandler(null, new EventHandler((_, _) => Interlocked.Increment(ref activations)));
        _ = program.GetMethod("ListenForActivationAsync", Private)!.Invoke(null, null);

        Assert.True((bool)program.GetMethod("SignalRunningInstance", Private)!.Invoke(null, null)!);
        await Until(() => activations == 1);
        await Task.Delay(300); // the listener opens its next pipe
        using (var slow = new NamedPipeClientStream(".", $"Talrovik.Instance.{Environment.UserName}", PipeDirection.Out))
        {
            slow.Connect(3000);
            await Task.Delay(300);
            slow.WriteByte(1);
        }

        await Until(() => activations == 2);
        Assert.Equal(2, activations);
    }

    [Fact]
    public void AWallClockJumpAheadOfTheMonotonicClockIsReportedAsResume()
    {
        var power = new PowerManagementService();
        var modes = new List<PowerModeChange>();
        power.PowerModeChanged += (_, e) => modes.Add(e.Mode);
        var check = typeof(PowerManagementService).GetMethod("CheckForResume", Private)!;
        power.StartMonitoring();

        check.Invoke(power, new object?[] { null });
        typeof(PowerManagementService).GetField("_lastWallClock", Private)!.SetValue(power, DateTime.UtcNow.AddMinutes(-1));
        check.Invoke(power, new object?[] { null });
        power.StopMonitoring();

        Assert.Equal(new[] { PowerModeChange.Resume }, modes);
    }

    [Fact]
    public void HelpListsTopicsFindsThemBySearchAndSelectsOne()
    {
        var help = App.GetService<HelpViewModel>()!;
        Assert.Same(help.Categories[0].Topics[0], help.SelectedTopic);

        help.SearchKeyword = "zip";
        Assert.True(help.IsSearchMode);
        help.SelectTopicCommand.Execute(Assert.Single(help.SearchResults));

        Assert.Equal(("extract", false, ""), (help.SelectedTopic!.Id, help.IsSearchMode, help.SearchKeyword));
    }

    [Fact]
    public async Task CheckForUpdatesReportsTheNewerVersionTheServiceNames()
    {
        var about = new AboutViewModel();
        await about.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.StartsWith("发现新版本", about.UpdateStatus);
    }

    [Theory]
    [InlineData("1.0.1", "1.0.0.0", 1)]
    [InlineData("1.0", "1.0.0.0", 0)]
    [InlineData("v1.9", "1.10", -1)]
    public void VersionsCompareNumberByNumberWithMissingPartsAsZero(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(VersionHelper.CompareVersions(a, b)));

    [Fact]
    public async Task FeedbackWithoutTitleIsRefusedAndAFullOneIsKeptWithoutTheDeclinedSystemInfo()
    {
        var notices = new NotificationService();
        var shown = new List<NotificationMessage>();
        notices.NotificationReceived += (_, message) => shown.Add(message);
        var title = "shell-" + Guid.NewGuid().ToString("N")[..8];
        var feedback = new FeedbackViewModel(App.GetService<IFeedbackService>()!, notices) { Description = "设置窗口的保存按钮没有反应" };

        await feedback.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(NotificationType.Error, Assert.Single(shown).Type);
        Assert.False(feedback.DialogResult);

        (feedback.Title, feedback.IncludeSystemInfo) = (title, false);
        await feedback.SubmitCommand.ExecuteAsync(null);

        Assert.True(feedback.DialogResult);
        var log = await App.GetService<ISettingsService>()!.GetSettingAsync<List<FeedbackSubmission>>("FeedbackLog");
        Assert.Equal("", log!.Single(f => f.Title == title).SystemInfo);
    }
}
