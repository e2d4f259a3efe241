/*
 * Replaces the launcher executable itself. It decides from the manifest's LauncherMinVersion
 * whether this build is too old. It then downloads the new executable next to the client through a
 * .part file and, after checking size and SHA-256, renames it to .pending. A verified .pending
 * file that is already there is reused without a request. Later, TryApplyPendingAndExit hands that
 * file to a detached shell process, which does the swap and restart once this process is gone.
 * Staging must therefore come before applying.
 */
using System.Diagnostics;
using LauncherApp.Models;

namespace LauncherApp.Services;

/// <summary>
/// Обновление самого лаунчера: новый LauncherApp.exe скачивается рядом как LauncherApp.exe.pending,
/// а подменяет его отдельный процесс-апплаер после выхода лаунчера.
/// </summary>
public static class LauncherUpdateService
{
    /// <summary>
    /// NotNeeded means no newer launcher is required and Staged means a fresh verified download.
    /// RequireManualExit means a verified pending file already existed, and Failed carries a
    /// message for the user.
    /// </summary>
    public enum StageResult
    {
        NotNeeded,
        Staged,
        RequireManualExit,
        Failed
    }

    private const string ExeName = "LauncherApp.exe";
    private const string PendingName = ExeName + ".pending";

    public static async Task<(StageResult, string?)> StageFromManifestAsync(
        HttpClient http,
        Manifest manifest,
        string gameRoot,
        IProgress<(long done, long total)> progress,
        CancellationToken ct)
    {
        // Null, blank or unparsable versions, and versions not above the current one, all return
        // here without any request.
        if (!IsNewerThanCurrent(manifest.LauncherMinVersion))
            return (StageResult.NotNeeded, null);

        // Paths are normalized before matching, so \LauncherApp.exe, /LauncherApp.exe and
        // launcherapp.exe all match, while Data/LauncherApp.exe does not.
        var entry = manifest.Files.FirstOrDefault(f =>
            string.Equals(f.Path.Replace('\\', '/').TrimStart('/'), ExeName, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
            return (StageResult.Failed, $"Нужна версия лаунчера {manifest.LauncherMinVersion}, но в манифесте нет {ExeName}.");

        var pendingPath = Path.Combine(gameRoot, PendingName);
        // A pending file with the listed size and hash is kept rather than downloaded again.
        if (File.Exists(pendingPath) && new FileInfo(pendingPath).Length == entry.Size
            && await PatchService.VerifySha256Async(pendingPath, entry.Sha256, ct))
        {
            return (StageResult.RequireManualExit, "Обновление лаунчера уже скачано — перезапуск…");
        }

        // The download goes to a .part file, so a broken or interrupted transfer can't be mistaken
        // for a staged update.
        var tempPath = pendingPath + ".part";
        try
        {
            // BaseUrl must be absolute or the Uri constructor throws, which the catch below turns
            // into Failed.
            var uri = new Uri(new Uri(manifest.BaseUrl, UriKind.Absolute), entry.Path.Replace('\\', '/').TrimStart('/'));
            await AddonCatalogService.DownloadAsync(http, uri, tempPath, entry.Size, progress, ct);

            if (new FileInfo(tempPath).Length != entry.Size || !await PatchService.VerifySha256Async(tempPath, entry.Sha256, ct))
            {
                File.Delete(tempPath);
                return (StageResult.Failed, "Обновление лаунчера скачалось с ошибкой (не совпал размер или хэш).");
            }

            // overwrite replaces a stale pending file that failed the size or hash check above.
            File.Move(tempPath, pendingPath, overwrite: true);
            return (StageResult.Staged, $"Скачано обновление лаунчера ({manifest.LauncherMinVersion}) — перезапуск…");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Download and file errors remove the partial file and become Failed with the
            // exception's message.
            try { File.Delete(tempPath); } catch { }
            return (StageResult.Failed, "Не удалось скачать обновление лаунчера: " + ex.Message);
        }
    }

    /// <summary>
    /// Запускает апплаер, который ждёт выхода лаунчера, ставит LauncherApp.exe.pending на место
    /// LauncherApp.exe и запускает его. true — апплаер запущен, вызывающий должен выйти.
    /// </summary>
    public static bool TryApplyPendingAndExit(string root)
    {
        // Without a pending file there is nothing to apply, and no helper process is started.
        var pendingPath = Path.Combine(root, PendingName);
        if (!File.Exists(pendingPath))
            return false;

        var exePath = Path.Combine(root, ExeName);
        // The PID is only used by the Unix script, which waits for exactly this process to end.
        var pid = Environment.ProcessId.ToString();
        try
        {
            ProcessStartInfo psi;
            // The Windows command tries the move up to 60 times, one second apart. On the first
            // success it starts the new exe and leaves the loop.
            if (OperatingSystem.IsWindows())
            {
                // Пока лаунчер запущен, его exe занят и move не проходит — повторяем раз в секунду.
                psi = new ProcessStartInfo("cmd.exe",
                    $"/c for /l %i in (1,1,60) do @(move /y \"{pendingPath}\" \"{exePath}\" >nul 2>&1 && (start \"\" \"{exePath}\" & exit) & timeout /t 1 /nobreak >nul)");
            }
            else
            {
                psi = new ProcessStartInfo("/bin/sh");
                // The script waits while the PID is alive, then moves the file, marks it
                // executable and replaces the shell with the new launcher. Values arrive as
                // positional arguments, with sh as $0, the PID as $1, the pending path as $2 and
                // the exe path as $3, so no path is pasted into the script text.
                foreach (var arg in new[] { "-c", "while kill -0 \"$1\" 2>/dev/null; do sleep 1; done; mv -f \"$2\" \"$3\" && chmod +x \"$3\" && exec \"$3\"", "sh", pid, pendingPath, exePath })
                    psi.ArgumentList.Add(arg);
            }

            // CreateNoWindow only has an effect when UseShellExecute is false.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = root;
            // The fully qualified name selects the framework class over the global Process type
            // that Program.Main calls.
            return System.Diagnostics.Process.Start(psi) != null;
        }
        catch
        {
            // A failure to start the helper reads the same as having nothing to apply.
            return false;
        }
    }

    /// <summary>Семвер из манифеста (без -pre и +build) выше версии этой сборки.</summary>
    private static bool IsNewerThanCurrent(string? minVersion)
    {
        if (string.IsNullOrWhiteSpace(minVersion))
            return false;

        // A leading v, a -prerelease suffix and a +build suffix are dropped: v2.0.0-beta gives
        // parts 2, 0, 0, and 0.9.5+build7 gives 0, 9, 5.
        var parts = minVersion.Trim().TrimStart('v', 'V').Split('-', '+')[0].Split('.');
        var wanted = new int[3];
        // Missing parts stay 0, so 1.1 reads as 1.1.0. Parts past the third are ignored, and a
        // non-numeric part among the first three makes the answer false.
        for (var i = 0; i < parts.Length && i < 3; i++)
        {
            if (!int.TryParse(parts[i], out wanted[i]))
                return false;
        }

        // An assembly without a version counts as 0.0.
        var current = typeof(LauncherUpdateService).Assembly.GetName().Version ?? new Version(0, 0);
        // Build is -1 when a version has only two parts, so it is clamped to 0.
        var have = new[] { current.Major, current.Minor, Math.Max(current.Build, 0) };
        // The first differing part decides: wanted 2.0.0 against 1.0.0 is newer, while 0.9.5
        // against 1.0.0 is not.
        for (var i = 0; i < 3; i++)
        {
            if (wanted[i] != have[i])
                return wanted[i] > have[i];
        }
        // Equal versions need no update.
        return false;
    }
}
