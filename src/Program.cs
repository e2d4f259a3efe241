/*
 * Entry point: runs Process.TestCode, then starts the Avalonia app with platform detection, trace
 * logging and the classic desktop lifetime.
 */
using Avalonia;

namespace LauncherApp;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Process.TestCode();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
