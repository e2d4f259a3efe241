/*
 * Reads and writes small JSON files with indented output, using one shared options instance for
 * both directions.
 */
using System.Text.Json;

namespace LauncherApp.Utils;

/// <summary>Чтение и запись небольших JSON-файлов (настройки лаунчера).</summary>
public static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Нет файла или он не читается — null.</summary>
    public static async Task<T?> ReadAsync<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
                return null;

            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options);
        }
        catch
        {
            // A locked or malformed file gives null just like a missing one, so callers treat
            // either as "nothing saved".
            return null;
        }
    }

    public static async Task WriteAsync<T>(string path, T value)
    {
        // The parent folder is created first because it may not exist yet. File.Create then
        // overwrites earlier content, and unlike ReadAsync, errors here propagate.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, Options);
    }
}
