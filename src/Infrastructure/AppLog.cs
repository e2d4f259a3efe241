namespace LauncherApp.Infrastructure;

/// <summary>Простой лог: строки с временем в launcher.log рядом с exe.</summary>
public static class AppLog
{
    private static readonly object Sync = new();

    public static void Line(string message)
    {
        try
        {
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "launcher.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // лог не должен ронять лаунчер
        }
    }
}
