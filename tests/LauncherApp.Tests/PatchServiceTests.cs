/*
 * Unit tests for PatchService. Each test gets its own temporary client folder and an HTTP handler
 * whose Files map the tests fill and whose Requests list they inspect. They cover building a plan
 * from a manifest (what to download, skip and delete). They also cover applying a plan: deleting,
 * then downloading with resume from a .part file, retrying on a hash mismatch and waiting at a
 * closed pause gate.
 */
using System.Text;
using LauncherApp.Models;
using LauncherApp.Services;
using LauncherApp.Utils;
using Xunit;

namespace LauncherApp.Tests;

public class PatchServiceTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("patch").FullName;

    private void Put(string rel, string text)
    {
        var path = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The entry's size and hash match the given bytes, so downloading exactly those bytes passes
    /// verification.
    /// </summary>
    private static ManifestFile Entry(string path, byte[] data) => new() { Path = path, Size = data.Length, Sha256 = TestSetup.Sha(data) };

    /// <summary>
    /// An already set gate lets ApplyUpdateAsync run without pausing.
    /// </summary>
    private static AsyncManualResetEvent OpenGate()
    {
        var gate = new AsyncManualResetEvent();
        gate.Set();
        return gate;
    }

    [Fact]
    public void BuildPlan_TakesMissingAndResizedFiles_SeedsWtfOnlyWhenMissing_SkipsProtectedAndOutsideTheRoot_DeletesWhatExists()
    {
        Put("Wow.exe", "12345");
        Put("Data/resized.MPQ", "short");
        Put("WTF/Config.wtf", "user settings");
        Put("Data/old.MPQ", "x");
        Put("WTF/keep.wtf", "x");
        // The sibling folder lies next to the root and is reached through "..". The plan must
        // neither fill it nor delete it.
        var outside = Path.GetFileName(_root) + "-outside";
        Put(Path.Combine("..", outside, "x"), "x");
        // Expected outcome: Wow.exe already has size 5, so it is skipped. missing.MPQ (10 bytes)
        // and resized.MPQ (20 listed, 5 local) are taken. Config.wtf exists, so it is not
        // reseeded, while New.wtf (3 bytes) is. The Cache, LauncherApp.exe and bg.jpg entries are
        // left out, and both paths escaping the root are dropped.
        var manifest = new Manifest
        {
            BaseUrl = "http://cdn.test/current/",
            Files = new[]
            {
                new ManifestFile { Path = "Wow.exe", Size = 5 },
                new ManifestFile { Path = "Data/missing.MPQ", Size = 10 },
                new ManifestFile { Path = "Data/resized.MPQ", Size = 20 },
                new ManifestFile { Path = "WTF/Config.wtf", Size = 99 },
                new ManifestFile { Path = "WTF/New.wtf", Size = 3 },
                new ManifestFile { Path = "Cache/x.wdb", Size = 4 },
                new ManifestFile { Path = "LauncherApp.exe", Size = 4 },
                new ManifestFile { Path = "bg.jpg", Size = 4 },
                new ManifestFile { Path = "../" + outside + "/new.MPQ", Size = 4 },
                new ManifestFile { Path = "WTF/../../" + outside + "/new.wtf", Size = 4 },
            },
            Delete = new[] { "Data/old.MPQ", "WTF/keep.wtf", "Data/absent.MPQ", "../" + outside, "Data/.." }
        };

        var plan = new PatchService(new HttpClient()).BuildPlan(manifest, _root);

        Assert.Equal(new[] { "Data/missing.MPQ", "Data/resized.MPQ", "WTF/New.wtf" }, plan.ToDownload.Select(f => f.Path));
        // 10 + 20 + 3 = 33 bytes.
        Assert.Equal(33, plan.TotalBytesToDownload);
        // Only Data/old.MPQ qualifies for deletion. The WTF file is kept and the absent file is
        // skipped. The "../" path and "Data/..", which resolves to the root itself, are refused.
        Assert.Equal(new[] { "Data/old.MPQ" }, plan.ToDelete);
    }

    [Fact]
    public async Task ApplyUpdate_DeletesThenDownloadsResumingPartFile_AndReportsDone()
    {
        var wow = Encoding.UTF8.GetBytes("new client executable bytes");
        var data = Encoding.UTF8.GetBytes("data file");
        var http = new FakeHandler();
        http.Files["/current/Wow.exe"] = wow;
        http.Files["/current/Data/common.MPQ"] = data;
        Put("Data/old.MPQ", "x");
        // The .part file already holds the first 10 bytes, so the first request must ask for a
        // range starting at 10, and the finished file must still equal the full bytes.
        File.WriteAllBytes(Path.Combine(_root, "Wow.exe.part"), wow[..10]);
        var manifest = new Manifest
        {
            BaseUrl = "http://cdn.test/current/",
            Files = new[] { Entry("Wow.exe", wow), Entry("Data/common.MPQ", data) },
            Delete = new[] { "Data/old.MPQ" }
        };
        var service = new PatchService(new HttpClient(http));
        var reports = new List<PatchProgress>();

        await service.ApplyUpdateAsync(service.BuildPlan(manifest, _root), OpenGate(),
            new SyncProgress<PatchProgress>(reports.Add), CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(_root, "Data", "old.MPQ")));
        Assert.Equal(wow, File.ReadAllBytes(Path.Combine(_root, "Wow.exe")));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_root, "Data", "common.MPQ")));
        Assert.False(File.Exists(Path.Combine(_root, "Wow.exe.part")));
        Assert.Equal(10, http.Requests[0].Headers.Range!.Ranges.First().From);
        Assert.Equal(PatchPhase.Done, reports[^1].Phase);
    }

    [Fact]
    public async Task ApplyUpdate_HashMismatch_RetriesAndNeverKeepsTheFile()
    {
        var http = new FakeHandler();
        // The served bytes never match the listed hash, so every attempt fails verification.
        http.Files["/current/Wow.exe"] = Encoding.UTF8.GetBytes("tampered!");
        using var cts = new CancellationTokenSource();
        // the second request proves a retry; cancelling then ends the run without waiting all attempts out
        http.OnRequest = _ => { if (http.Requests.Count == 2) cts.Cancel(); };
        var manifest = new Manifest
        {
            BaseUrl = "http://cdn.test/current/",
            Files = new[] { Entry("Wow.exe", Encoding.UTF8.GetBytes("expected!")) }
        };
        var service = new PatchService(new HttpClient(http));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.ApplyUpdateAsync(
            service.BuildPlan(manifest, _root), OpenGate(), new SyncProgress<PatchProgress>(_ => { }), cts.Token));

        // Two requests show that a retry happened, and a file that failed its hash never lands at
        // Wow.exe.
        Assert.Equal(2, http.Requests.Count);
        Assert.False(File.Exists(Path.Combine(_root, "Wow.exe")));
    }

    [Fact]
    public async Task ApplyUpdate_WaitsAtAClosedPauseGate()
    {
        var wow = Encoding.UTF8.GetBytes("client");
        var http = new FakeHandler();
        http.Files["/current/Wow.exe"] = wow;
        var manifest = new Manifest { BaseUrl = "http://cdn.test/current/", Files = new[] { Entry("Wow.exe", wow) } };
        var service = new PatchService(new HttpClient(http));
        // The gate is left unset, and the run must stop before its first request, as the empty
        // request list shows.
        var gate = new AsyncManualResetEvent();

        var run = service.ApplyUpdateAsync(service.BuildPlan(manifest, _root), gate,
            new SyncProgress<PatchProgress>(_ => { }), CancellationToken.None);
        await Task.Delay(200);
        Assert.False(run.IsCompleted);
        Assert.Empty(http.Requests);

        // Opening the gate lets the same run continue to completion.
        gate.Set();
        await run;
        Assert.Equal(wow, File.ReadAllBytes(Path.Combine(_root, "Wow.exe")));
    }
}

/// <summary>Reports at once on the caller's thread, unlike Progress&lt;T&gt;.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the delegate inline, so every report is recorded by the time the awaited operation
    /// returns, which lets the asserts read reports[^1].
    /// </summary>
    public void Report(T value) => report(value);
}
