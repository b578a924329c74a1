using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Talrovik.Services;
using Talrovik.Views;
using Xunit;

namespace Talrovik.Tests;

/// <summary>The main window on the headless platform: its shortcuts and the 最小化到系统托盘 setting.</summary>
public class MainWindowTests
{
    private static readonly string StandIn = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";

    /// <summary>The app's own session is demo's, as after a login, so the window's first loads keep it open.</summary>
    public MainWindowTests()
    {
        using var plain = new HttpClient();
        App.GetService<IApiService>()!.SetCookie((string)JsonNode.Parse(plain.GetStringAsync($"{StandIn}/standin/session?user=demo").Result)!["cookie"]!);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; wait < 100 && !condition(); wait++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>Shows a new main window and waits for its first load, which opens 全部文件 with its search box.</summary>
    private static async Task<MainWindow> ShowAsync()
    {
        var window = App.GetService<MainWindow>()!;
        window.Show();
        await Until(() => window.FindControl<TextBox>("SearchBox")!.IsEffectivelyVisible);
        return window;
    }

    [AvaloniaFact]
    public async Task SlashTypedInATextBoxStaysTextAndOutsideOneFocusesTheSearch()
    {
        var window = await ShowAsync();
        var searches = new List<ShortcutAction>();
        App.GetService<IKeyboardShortcutService>()!.ShortcutTriggered += (_, action) => searches.Add(action);
        var search = window.FindControl<TextBox>("SearchBox")!;

        search.Focus();
        window.KeyPress(Key.OemQuestion, RawInputModifiers.None, PhysicalKey.Slash, "/");
        window.KeyPress(Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
        Assert.Equal(new[] { ShortcutAction.Search }, searches);

        window.FocusManager!.ClearFocus();
        window.KeyPress(Key.OemQuestion, RawInputModifiers.None, PhysicalKey.Slash, "/");
        Assert.Equal(2, searches.Count);
        Assert.True(search.IsFocused);
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task MinimizingHidesTheWindowOnlyWithMinimizeToTrayOn(bool toTray)
    {
        await App.GetService<ISettingsService>()!.SaveSettingAsync("MinimizeToTray", toTray);
        var window = await ShowAsync();

        window.WindowState = WindowState.Minimized;
        await Until(() => !window.IsVisible);

        Assert.Equal(!toTray, window.IsVisible);
        window.Close();
    }
}
