using Avalonia;
using Avalonia.Headless;
using Xunit;

// The tests share one stand-in server, one settings folder and the app's singleton services, so
// the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// [AvaloniaFact] tests run the app's own App on Avalonia's headless platform.
[assembly: AvaloniaTestApplication(typeof(Talrovik.Tests.HeadlessApp))]

namespace Talrovik.Tests
{
    public static class HeadlessApp
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
