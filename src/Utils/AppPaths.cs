namespace LauncherApp.Utils;

public static class AppPaths
{
    /// <summary>settings.json в папке LauncherApp в данных приложения пользователя.</summary>
    public static string GetSettingsPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LauncherApp", "settings.json");
}
