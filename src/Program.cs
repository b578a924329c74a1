using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Avalonia;

namespace Talrovik;

internal static class Program
{
    private static readonly string InstancePipeName = $"Talrovik.Instance.{Environment.UserName}";

    /// <summary>
    /// Raised when a second start of the program asks the running one to come forward.
    /// </summary>
    public static event EventHandler? ActivationRequested;

    [STAThread]
    public static void Main(string[] args)
    {
        if (SignalRunningInstance())
        {
            return;
        }

        _ = ListenForActivationAsync();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Returns true when another instance is running and has been asked to activate.
    /// </summary>
    private static bool SignalRunningInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstancePipeName, PipeDirection.Out);
            client.Connect(300);
            client.WriteByte(1);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task ListenForActivationAsync()
    {
        while (true)
        {
            try
            {
                await using var server = new NamedPipeServerStream(InstancePipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                // Read the second start's byte before closing, or its write fails and it starts anyway.
                await server.ReadAsync(new byte[1]);
                ActivationRequested?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
                await Task.Delay(1000);
            }
        }
    }
}
