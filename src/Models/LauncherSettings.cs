namespace LauncherApp.Models;

/// <summary>
/// GamePath stays null until a game folder is chosen.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>Путь к папке с Wow.exe (корень игры WoW).</summary>
    public string? GamePath { get; set; }
}
