/*
 * Compares a manifest with the client folder, then brings the folder up to date over HTTP.
 * BuildPlan picks files that are missing or whose local size differs, plus delete entries that
 * exist. ApplyUpdateAsync first removes those paths, then downloads each file through a retry loop
 * into a .part file beside its target. It resumes with Range requests, checks size and SHA-256,
 * and moves the file into place. Protected paths are skipped at both stages, while files under
 * WTF/ are only seeded when absent; a shared pause gate and cancellation token are checked between
 * files, attempts and chunks.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using LauncherApp.Models;
using LauncherApp.Utils;

namespace LauncherApp.Services;

public sealed class PatchService
{
    /// <summary>Слабый интернет / большой аддон: больше попыток и пауза между ними растёт с номером.</summary>
    private const int MaxDownloadAttempts = 8;

    /// <summary>
    /// Caps the backoff in WaitBeforeRetryAsync; from the fifth attempt on, 2^attempt exceeds 30
    /// seconds and this cap is used instead.
    /// </summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;

    public PatchService(HttpClient http)
    {
        _http = http;
        // Changes the injected client itself, so the service must receive it before any request is
        // sent on it, because HttpClient rejects Timeout changes after its first request.
        _http.Timeout = TimeSpan.FromMinutes(30);
    }

    /// <summary>
    /// Only sizes are compared here, not hashes, so a local file with the right length but
    /// different content is kept; SHA-256 is checked only for what gets downloaded.
    /// </summary>
    public PatchPlan BuildPlan(Manifest manifest, string gameRoot)
    {
        // A blank BaseUrl falls back to a fixed default, while a value that is not an absolute URI
        // throws UriFormatException.
        var baseUri = new Uri(string.IsNullOrWhiteSpace(manifest.BaseUrl) ? "https://patch.example/current/" : manifest.BaseUrl, UriKind.Absolute);

        var need = new List<ManifestFile>(capacity: 4096);
        long totalBytes = 0;

        foreach (var f in manifest.Files)
        {
            // Entries with no path, a non-positive size, or a path that leaves the root (for
            // example ../x) are dropped before any disk access.
            if (string.IsNullOrWhiteSpace(f.Path) || f.Size <= 0 || !IsInsideRoot(gameRoot, f.Path))
                continue;

            // Seed-only is tested before the protected check because WTF/ is also protected; in
            // the reverse order such files would never be installed. Here only presence matters,
            // not size, so local edits survive.
            if (IsSeedOnlyLocalPath(f.Path))
            {
                var localPath = ToLocalPath(gameRoot, f.Path);
                if (!File.Exists(localPath))
                {
                    need.Add(f);
                    totalBytes += f.Size;
                }
                continue;
            }

            if (IsProtectedLocalPath(f.Path))
                continue;

            var path = ToLocalPath(gameRoot, f.Path);
            var fi = new FileInfo(path);
            // Example: manifest size 5000 and local length 4999 → queued; local length 5000 → kept
            // as is.
            if (!fi.Exists || fi.Length != f.Size)
            {
                need.Add(f);
                totalBytes += f.Size;
            }
        }

        var toDelete = new List<string>();
        // Guards against an explicit "delete": null in the JSON, which replaces the empty-array
        // initializer with null.
        if (manifest.Delete != null)
        {
            foreach (var rel in manifest.Delete)
            {
                if (string.IsNullOrWhiteSpace(rel) || IsProtectedLocalPath(rel) || !IsInsideRoot(gameRoot, rel))
                    continue;

                var p = ToLocalPath(gameRoot, rel);
                // Only paths that exist right now are kept, so ToDelete lists just what actually
                // needs removing.
                if (Directory.Exists(p) || File.Exists(p))
                    toDelete.Add(rel);
            }
        }

        return new PatchPlan
        {
            ManifestVersion = manifest.Version,
            BaseUri = baseUri,
            GameRoot = gameRoot,
            ToDownload = need,
            ToDelete = toDelete,
            TotalBytesToDownload = totalBytes
        };
    }

    /// <summary>
    /// Runs deletions first, then downloads in plan order. A download that still fails after its
    /// retries propagates and stops the remaining files, while files already moved into place stay.
    /// </summary>
    public async Task ApplyUpdateAsync(
        PatchPlan plan,
        AsyncManualResetEvent pauseGate,
        IProgress<PatchProgress> progress,
        CancellationToken ct)
    {
        // Удаления
        foreach (var rel in plan.ToDelete)
        {
            ct.ThrowIfCancellationRequested();
            if (IsProtectedLocalPath(rel)) continue; // страховка: не удаляем защищённое
            var p = ToLocalPath(plan.GameRoot, rel);
            // Delete failures are swallowed, so a locked file or folder remains and the update
            // carries on.
            try
            {
                if (Directory.Exists(p))
                    Directory.Delete(p, recursive: true);
                else if (File.Exists(p))
                    File.Delete(p);
            }
            catch
            {
            }
        }

        long done = 0;
        // Clamped to at least 1, so reports never carry a zero total, even for a plan with nothing
        // to download.
        long total = Math.Max(1, plan.TotalBytesToDownload);

        foreach (var f in plan.ToDownload)
        {
            ct.ThrowIfCancellationRequested();
            // Blocks here while paused; the same gate is awaited again before each attempt and
            // each read chunk.
            await pauseGate.WaitAsync(ct);

            var seedOnly = IsSeedOnlyLocalPath(f.Path);
            // Repeats the build-time filter, so a hand-built plan still cannot write into
            // protected paths other than seed-only ones.
            if (!seedOnly && IsProtectedLocalPath(f.Path)) continue;

            progress.Report(new PatchProgress
            {
                Phase = PatchPhase.Downloading,
                CurrentPath = f.Path,
                TotalBytes = total,
                DoneBytes = done
            });

            var relUrl = f.Path.Replace("\\", "/").TrimStart('/');
            // Example: Data\my file.bin becomes Data/my%20file.bin. Each segment is escaped on its
            // own so slashes stay separators, and empty segments from doubled slashes are dropped.
            relUrl = string.Join("/", relUrl.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
            // Resolved against BaseUri by standard URI rules, so the base needs a trailing slash,
            // otherwise its last segment is replaced.
            var fileUri = new Uri(plan.BaseUri, relUrl);

            var finalPath = ToLocalPath(plan.GameRoot, f.Path);
            var finalDir  = Path.GetDirectoryName(finalPath);
            // Parent folders are created up front so both the .part file and the final move have a
            // directory to land in.
            if (!string.IsNullOrEmpty(finalDir))
                Directory.CreateDirectory(finalDir);

            // A seed-only file that appeared after planning is left untouched, and its bytes still
            // count as done so progress adds up.
            if (seedOnly && File.Exists(finalPath))
            {
                done += f.Size;
                progress.Report(new PatchProgress
                {
                    Phase = PatchPhase.Downloading,
                    CurrentPath = f.Path,
                    TotalBytes = total,
                    DoneBytes = done
                });
                continue;
            }

            // Докачка в .part рядом со своим файлом
            var tempPath = finalPath + ".part";
            // Переносим .part из старого .launcher_tmp, если рядом с целью его ещё нет
            var legacyTemp = Path.Combine(plan.GameRoot, ".launcher_tmp",
                f.Path.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar) + ".part");
            // Migrates only when no .part sits beside the target; a failed move is ignored and the
            // download then starts from zero.
            if (!File.Exists(tempPath) && File.Exists(legacyTemp))
            {
                try
                {
                    var pd = Path.GetDirectoryName(tempPath);
                    if (!string.IsNullOrEmpty(pd)) Directory.CreateDirectory(pd);
                    File.Move(legacyTemp, tempPath, overwrite: true);
                }
                catch { }
            }

            // done is passed as the offset so the per-chunk reports inside can show overall
            // progress.
            await DownloadFileWithRetriesAsync(
                fileUri,
                tempPath,
                finalPath,
                f,
                done,
                total,
                pauseGate,
                progress,
                ct);

            done += f.Size;
            progress.Report(new PatchProgress
            {
                Phase = PatchPhase.Downloading,
                CurrentPath = f.Path,
                TotalBytes = total,
                DoneBytes = done
            });
        }

        // Forces DoneBytes to the total, so even an empty plan, whose total is clamped to 1,
        // finishes at full progress.
        progress.Report(new PatchProgress
        {
            Phase = PatchPhase.Done,
            CurrentPath = "",
            TotalBytes = total,
            DoneBytes = total
        });
    }

    /// <summary>
    /// Each attempt calls DownloadFileOnceAsync, which resumes from whatever the previous attempt
    /// left in the .part file. Retryable errors on attempts 1–7 are followed by a growing delay. On
    /// attempt 8 the filter no longer matches, so that error propagates unchanged.
    /// </summary>
    private async Task DownloadFileWithRetriesAsync(
        Uri fileUri,
        string tempPath,
        string finalPath,
        ManifestFile file,
        long doneBeforeFile,
        long total,
        AsyncManualResetEvent pauseGate,
        IProgress<PatchProgress> progress,
        CancellationToken ct)
    {
        Exception? lastError = null;

        for (int attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            await pauseGate.WaitAsync(ct);

            try
            {
                await DownloadFileOnceAsync(
                    fileUri,
                    tempPath,
                    finalPath,
                    file,
                    doneBeforeFile,
                    total,
                    pauseGate,
                    progress,
                    ct);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from the caller's token is rethrown at once; other
                // OperationCanceledExceptions, such as an HttpClient timeout, reach the retry
                // filter.
                throw;
            }
            catch (Exception ex) when (IsRetryableDownloadError(ex) && attempt < MaxDownloadAttempts)
            {
                lastError = ex;
                await WaitBeforeRetryAsync(attempt, ct);
            }
        }

        throw new IOException($"Не удалось скачать файл '{file.Path}' после {MaxDownloadAttempts} попыток.", lastError);
    }

    /// <summary>
    /// Decides how much of the .part is usable, then either finishes from it, resumes with a Range
    /// request, or starts over. The file reaches finalPath only after both its size and SHA-256
    /// match.
    /// </summary>
    private async Task DownloadFileOnceAsync(
        Uri fileUri,
        string tempPath,
        string finalPath,
        ManifestFile file,
        long doneBeforeFile,
        long total,
        AsyncManualResetEvent pauseGate,
        IProgress<PatchProgress> progress,
        CancellationToken ct)
    {
        long existing = 0;
        if (File.Exists(tempPath))
        {
            try
            {
                existing = new FileInfo(tempPath).Length;
            }
            catch
            {
                // An unreadable .part is treated as empty.
                existing = 0;
            }
        }

        // A .part longer than the expected size cannot be a prefix of the file, so it is
        // discarded.
        if (existing < 0 || existing > file.Size)
        {
            try { File.Delete(tempPath); } catch { }
            existing = 0;
        }

        // Уже полный part — сразу переносим
        if (existing == file.Size && existing > 0)
        {
            // A complete .part left by an earlier run is verified and moved without any request;
            // on a hash mismatch it is deleted and a full download follows.
            if (await VerifySha256Async(tempPath, file.Sha256, ct))
            {
                File.Move(tempPath, finalPath, overwrite: true);
                return;
            }

            try { File.Delete(tempPath); } catch { }
            existing = 0;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, fileUri);
        // Example: Size 1000 and existing 400 → header bytes=400-, asking for the remaining 600
        // bytes.
        if (existing > 0 && existing < file.Size)
            req.Headers.Range = new RangeHeaderValue(existing, null);

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // rather than buffered whole.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

        // A 416 on resume deletes the .part and throws IOException, which the retry loop treats as
        // retryable, so the next attempt starts from zero.
        if (existing > 0 && resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            try { File.Delete(tempPath); } catch { }
            throw new IOException("Сервер не принял докачку файла: " + file.Path);
        }

        // Appends only on 206. A 200 means the server sent the whole file, so the part is dropped
        // and rewritten from the start.
        bool append = existing > 0 && resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (existing > 0 && resp.StatusCode == System.Net.HttpStatusCode.OK)
        {
            // сервер не поддержал Range — начинаем заново
            try { File.Delete(tempPath); } catch { }
            existing = 0;
            append = false;
        }

        // Carries the status code in an HttpRequestException, which the retry loop treats as
        // retryable, including 4xx responses.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Response status code does not indicate success: {(int)resp.StatusCode} ({resp.ReasonPhrase}).", null, resp.StatusCode);

        // Starts at the resumed offset, so per-file and overall progress include bytes from
        // earlier attempts.
        long fileDone = existing;

        // Append continues after the existing bytes while Create truncates, and FileShare.None
        // keeps other writers off the .part during the transfer.
        await using (var remote = await resp.Content.ReadAsStreamAsync(ct))
        await using (var local = new FileStream(
            tempPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            useAsync: true))
        {
            var buffer = new byte[1024 * 1024];
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Checked once per 1 MiB chunk, so pause and cancel take effect in the middle of a
                // file.
                await pauseGate.WaitAsync(ct);

                int read = await remote.ReadAsync(buffer, ct);
                if (read <= 0) break;

                await local.WriteAsync(buffer.AsMemory(0, read), ct);
                fileDone += read;

                progress.Report(new PatchProgress
                {
                    Phase = PatchPhase.Downloading,
                    CurrentPath = file.Path,
                    TotalBytes = total,
                    DoneBytes = doneBeforeFile + fileDone,
                    CurrentFileBytes = file.Size,
                    CurrentFileDoneBytes = fileDone
                });
            }
            await local.FlushAsync(ct);
        }

        // Catches a stream that ended early; the .part is kept, so the next attempt resumes from
        // its length, while an oversized one is discarded by the size check above.
        if (fileDone != file.Size)
            throw new IOException($"Размер файла не совпадает: {file.Path}. Ожидалось {file.Size}, получено {fileDone}.");

        if (!await VerifySha256Async(tempPath, file.Sha256, ct))
        {
            // The .part is deleted on mismatch, so a retry fetches the whole file again instead of
            // resuming from corrupt bytes.
            try { File.Delete(tempPath); } catch { }
            throw new IOException("Хэш не совпал для файла: " + file.Path);
        }

        // Replaces any older local copy in one move.
        File.Move(tempPath, finalPath, overwrite: true);
    }

    /// <summary>
    /// OperationCanceledException is listed so timeouts retry; cancellation by the caller is
    /// already rethrown by the earlier catch.
    /// </summary>
    private static bool IsRetryableDownloadError(Exception ex)
        => ex is HttpRequestException or IOException or TimeoutException or OperationCanceledException;

    /// <summary>
    /// Example delays: attempt 1 → 2 s, 3 → 8 s, 4 → 16 s, 5 and later → 30 s; attempt 8 never
    /// waits because no retry follows it.
    /// </summary>
    private static Task WaitBeforeRetryAsync(int attempt, CancellationToken ct)
    {
        // Чем больше попыток — тем дольше пауза (2, 4, 8 … до 30 с), чтобы не молотить сервер и переждать обрыв канала
        double sec = Math.Min(Math.Pow(2, attempt), MaxRetryDelay.TotalSeconds);
        return Task.Delay(TimeSpan.FromSeconds(sec), ct);
    }

    internal static string ToLocalPath(string root, string rel)
    {
        // Backslashes become slashes and leading slashes are trimmed, so \Data\a.bin and
        // /Data/a.bin both map to the same file under root.
        var relNorm = rel.Replace('\\', '/').TrimStart('/');
        relNorm = relNorm.Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(root, relNorm);
    }

    /// <summary>Путь из манифеста ведёт внутрь папки клиента (не `..`, не другой диск и не сам корень).</summary>
    internal static bool IsInsideRoot(string root, string rel)
    {
        // Examples with root R: Data/a.bin → inside; ../x → ..\x, rejected; an empty path → .,
        // rejected, so the root itself is never targeted.
        var inside = Path.GetRelativePath(root, ToLocalPath(root, rel));
        return inside != "." && inside != ".." && !inside.StartsWith(".." + Path.DirectorySeparatorChar) && !Path.IsPathRooted(inside);
    }

    /// <summary>
    /// Matching ignores case. Folder rules look only at the first segment, while name rules apply
    /// at any depth, so bg.png in any folder is protected. An empty path also counts as protected.
    /// </summary>
    private static bool IsProtectedLocalPath(string path)
    {
        var p = path.Replace('\\', '/').TrimStart('/');
        if (p == "") return true;

        var name = Path.GetFileName(p);
        if (name.StartsWith("LauncherApp.", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("launcher_favicon.", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("bg.", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.StartsWith(".launcher_tmp/", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.StartsWith("Launcher/", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("Launcher.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("launcher.log", StringComparison.OrdinalIgnoreCase)) return true;

        if (p.StartsWith("WTF/", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("Cache/", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("Logs/", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("Screenshots/", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("Errors/", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>Есть в манифесте ради хэша/размера в пакете — юзер менял WTF, ставим только если локально отсутствует.</summary>
    private static bool IsSeedOnlyLocalPath(string path)
    {
        // Normalizes the same way as IsProtectedLocalPath, so every seed-only path is also
        // protected and only the explicit seed branches let it through.
        var p = path.Replace('\\', '/').TrimStart('/');
        return p.StartsWith("WTF/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false instead of throwing for a missing file, an expected hash that is not 64
    /// characters, any I/O error, or cancellation during hashing; callers treat all of these as a
    /// mismatch.
    /// </summary>
    internal static async Task<bool> VerifySha256Async(string filePath, string expectedSha256, CancellationToken ct)
    {
        try
        {
            if (!File.Exists(filePath))
                return false;

            if (string.IsNullOrWhiteSpace(expectedSha256) || expectedSha256.Length != 64)
                return false;

            await using var stream = File.OpenRead(filePath);
            using var sha = SHA256.Create();
            var hash = await sha.ComputeHashAsync(stream, ct);
            var hex = Convert.ToHexString(hash).ToLowerInvariant();
            // The comparison ignores case, so the expected hex may be upper- or lowercase.
            return string.Equals(hex, expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// CurrentFileBytes and CurrentFileDoneBytes are only set by the per-chunk reports; the reports at
/// each file's start and end leave them at zero.
/// </summary>
public sealed class PatchProgress
{
    public PatchPhase Phase { get; init; }
    public string CurrentPath { get; init; } = "";
    public long TotalBytes { get; init; }
    public long DoneBytes { get; init; }
    public long CurrentFileBytes { get; init; }
    public long CurrentFileDoneBytes { get; init; }
}

/// <summary>
/// Done is reported once, after all files; the delete step has no phase of its own.
/// </summary>
public enum PatchPhase
{
    Downloading,
    Done
}
