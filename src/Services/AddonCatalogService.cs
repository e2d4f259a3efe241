/*
 * Downloads the addon catalog and installs or removes addons inside a game client folder.
 * Installing streams the zip to a uniquely named temp file and checks its length and SHA-256
 * against the catalog entry. Only after both checks pass does it extract into Interface/AddOns,
 * and it deletes the temp file on every exit path. Installed state and uninstall both work from
 * the entry's Folders list through PatchService path helpers. DownloadAsync is also used by
 * LauncherUpdateService for streamed downloads with progress.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using LauncherApp.Models;

namespace LauncherApp.Services;

public sealed class AddonCatalogService
{
    private readonly HttpClient _http;

    public AddonCatalogService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>addons/catalog.json; null, если недоступен.</summary>
    public async Task<AddonCatalog?> DownloadCatalogAsync(Uri uri, CancellationToken ct)
    {
        try
        {
            return await _http.GetFromJsonAsync<AddonCatalog>(uri, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Any failure becomes null unless the token was cancelled. In that case the filter
            // does not match, and the exception reaches the caller.
            return null;
        }
    }

    /// <summary>Установлен, если все папки аддона есть в клиенте.</summary>
    public static bool IsInstalled(string gameRoot, AddonCatalogEntry entry)
        => entry.Folders.Length > 0 && entry.Folders.All(f => Directory.Exists(PatchService.ToLocalPath(gameRoot, f)));

    /// <summary>Удаляет только папки аддона; SavedVariables в WTF не трогаем.</summary>
    public static void Uninstall(string gameRoot, AddonCatalogEntry entry)
    {
        // Each folder is handled on its own, so a skipped or absent folder does not stop removal
        // of the others.
        foreach (var folder in entry.Folders)
        {
            // Пустой путь — это сам корень клиента, его не удаляем, как и всё, что вне клиента.
            if (string.IsNullOrWhiteSpace(folder.Trim('/', '\\')) || !PatchService.IsInsideRoot(gameRoot, folder))
                continue;
            var path = PatchService.ToLocalPath(gameRoot, folder);
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>Скачивает zip аддона, сверяет размер и sha256 и распаковывает в Interface/AddOns.</summary>
    public async Task InstallAsync(
        string gameRoot,
        Uri baseUri,
        AddonCatalogEntry entry,
        IProgress<(long done, long total)> progress,
        CancellationToken ct)
    {
        // A fresh GUID in the name keeps two installs of the same addon from writing to one temp
        // file.
        var tempPath = Path.Combine(Path.GetTempPath(), $"addon-{entry.Id}-{Guid.NewGuid():N}.zip");
        try
        {
            await DownloadAsync(_http, new Uri(baseUri, entry.Package), tempPath, entry.Size, progress, ct);

            // Size is checked before the hash, so a truncated download fails without hashing.
            // Either mismatch throws before anything is extracted, which leaves the client folder
            // untouched.
            if (new FileInfo(tempPath).Length != entry.Size)
                throw new IOException($"Размер пакета не совпадает: {entry.Package}.");
            if (!await PatchService.VerifySha256Async(tempPath, entry.Sha256, ct))
                throw new IOException("Хэш не совпал для пакета: " + entry.Package);

            var addOnsDir = Path.Combine(gameRoot, "Interface", "AddOns");
            Directory.CreateDirectory(addOnsDir);
            // The zip's top-level folders become addon folders, so an entry Foo/Foo.toc lands at
            // Interface/AddOns/Foo/Foo.toc. overwriteFiles lets a reinstall replace existing
            // files.
            ZipFile.ExtractToDirectory(tempPath, addOnsDir, overwriteFiles: true);
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation alike. A delete error is swallowed
            // so it cannot replace the exception already in flight.
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>Скачивает файл целиком, сообщая прогресс (total — ожидаемый размер, иначе Content-Length).</summary>
    internal static async Task DownloadAsync(
        HttpClient http,
        Uri uri,
        string path,
        long expectedSize,
        IProgress<(long done, long total)> progress,
        CancellationToken ct)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is read as a stream instead
        // of being buffered whole.
        using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // The caller's expected size wins. Without it, Content-Length is used, and 0 means the
        // total is unknown.
        var total = expectedSize > 0 ? expectedSize : resp.Content.Headers.ContentLength ?? 0;

        await using var remote = await resp.Content.ReadAsStreamAsync(ct);
        // File.Create truncates an existing file at path, so every download starts from byte zero.
        await using var local = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await remote.ReadAsync(buffer, ct)) > 0)
        {
            await local.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            // Reports carry the running byte count. For example, a 200,000-byte file read in full
            // 81,920-byte chunks reports 81920, 163840, then 200000.
            progress.Report((done, total));
        }
    }
}
