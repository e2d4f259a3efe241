/*
 * Tests for ManifestService, NewsService, AddonCatalogService and LauncherUpdateService. Each test
 * uses an HTTP handler whose Files map the tests fill by URL path, plus a temporary client folder
 * per test instance. AddonAsync builds a two-folder addon zip and gets its catalog entry through
 * the real catalog download. LauncherManifest lists a launcher exe whose served bytes may differ
 * from the listed ones, so verification failures can be provoked.
 */
using System.IO.Compression;
using System.Text;
using LauncherApp.Models;
using LauncherApp.Services;
using Xunit;

namespace LauncherApp.Tests;

public class ServiceTests
{
    private readonly FakeHandler _server = new();
    private readonly string _root = Directory.CreateTempSubdirectory("client").FullName;
    /// <summary>
    /// The trailing slash matters: relative names such as manifest.json then resolve inside
    /// /current/.
    /// </summary>
    private static readonly Uri Base = new("http://cdn.test/current/");

    [Fact]
    public async Task Manifest_IsParsed_AndAFailedOrBrokenOneGivesNull()
    {
        // The JSON uses camelCase names yet binds to Version, BaseUrl and Files, because the JSON
        // extension methods read with web defaults and match names case-insensitively.
        _server.Files["/current/manifest.json"] = Encoding.UTF8.GetBytes(
            """{"version":"7","baseUrl":"http://cdn.test/current/","files":[{"path":"Wow.exe","size":5,"sha256":"ab"}]}""");
        _server.Files["/current/broken.json"] = Encoding.UTF8.GetBytes("{ not json");
        var service = new ManifestService(new HttpClient(_server));

        var manifest = await service.DownloadManifestAsync(new Uri(Base, "manifest.json"), CancellationToken.None);

        Assert.Equal("7", manifest!.Version);
        Assert.Equal("Wow.exe", manifest.Files.Single().Path);
        // Both an unserved path and invalid JSON give null instead of throwing.
        Assert.Null(await service.DownloadManifestAsync(new Uri(Base, "missing.json"), CancellationToken.None));
        Assert.Null(await service.DownloadManifestAsync(new Uri(Base, "broken.json"), CancellationToken.None));
    }

    [Fact]
    public async Task News_IsTheText_AndEmptyWhenUnavailable()
    {
        _server.Files["/current/news.md"] = Encoding.UTF8.GetBytes("Заголовок\nТекст");
        var service = new NewsService(new HttpClient(_server));

        Assert.Equal("Заголовок\nТекст", await service.DownloadNewsAsync(new Uri(Base, "news.md"), CancellationToken.None));
        // An unserved path yields the empty string.
        Assert.Equal("", await service.DownloadNewsAsync(new Uri(Base, "none.md"), CancellationToken.None));
    }

    /// <summary>
    /// Zips Foo/Foo.toc and Foo_Options/Foo_Options.toc and serves the zip. It then lists a catalog
    /// entry with the zip's real size and SHA-256 and reads that entry back through
    /// DownloadCatalogAsync.
    /// </summary>
    private async Task<(AddonCatalogEntry entry, byte[] zip)> AddonAsync()
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive first writes its central directory, so ToArray sees a complete zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var name in new[] { "Foo/Foo.toc", "Foo_Options/Foo_Options.toc" })
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write("## Title: " + name);
            }
        }
        var bytes = ms.ToArray();
        _server.Files["/current/addons/Foo.zip"] = bytes;
        _server.Files["/current/addons/catalog.json"] = Encoding.UTF8.GetBytes(
            $$"""{"addons":[{"id":"foo","name":"Foo","package":"addons/Foo.zip","size":{{bytes.Length}},"sha256":"{{TestSetup.Sha(bytes)}}","folders":["Interface/AddOns/Foo","Interface/AddOns/Foo_Options"]}]}""");
        var catalog = await new AddonCatalogService(new HttpClient(_server))
            .DownloadCatalogAsync(new Uri(Base, "addons/catalog.json"), CancellationToken.None);
        return (catalog!.Addons.Single(), bytes);
    }

    [Fact]
    public async Task Addon_InstallsIntoAddOns_ThenRemovesOnlyItsFolders()
    {
        var (entry, _) = await AddonAsync();
        var service = new AddonCatalogService(new HttpClient(_server));
        // A SavedVariables file for the addon lives under WTF, and uninstalling must leave it
        // alone.
        var saved = Path.Combine(_root, "WTF", "Account", "SavedVariables", "Foo.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
        File.WriteAllText(saved, "Foo = {}");
        long lastDone = 0;

        Assert.False(AddonCatalogService.IsInstalled(_root, entry));
        await service.InstallAsync(_root, Base, entry, new SyncProgress<(long done, long total)>(p => lastDone = p.done), CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(_root, "Interface", "AddOns", "Foo_Options", "Foo_Options.toc")));
        Assert.True(AddonCatalogService.IsInstalled(_root, entry));
        // The last report equals the package size, so progress covered every byte.
        Assert.Equal(entry.Size, lastDone);

        // An entry that points at a sibling folder through ".." is ignored by Uninstall.
        var outside = Directory.CreateDirectory(_root + "-outside").FullName;
        AddonCatalogService.Uninstall(_root, new AddonCatalogEntry { Folders = new[] { "../" + Path.GetFileName(outside) } });
        Assert.True(Directory.Exists(outside));

        AddonCatalogService.Uninstall(_root, entry);
        Assert.False(Directory.Exists(Path.Combine(_root, "Interface", "AddOns", "Foo")));
        Assert.False(AddonCatalogService.IsInstalled(_root, entry));
        Assert.True(File.Exists(saved));
    }

    [Fact]
    public async Task Addon_WithAWrongHash_IsNotInstalled()
    {
        var (entry, zip) = await AddonAsync();
        // Flipping the last byte keeps the size but changes the hash, so the size check passes and
        // the hash check throws.
        zip[^1] ^= 0xFF;
        _server.Files["/current/addons/Foo.zip"] = zip;
        var service = new AddonCatalogService(new HttpClient(_server));

        var error = await Assert.ThrowsAsync<IOException>(() => service.InstallAsync(
            _root, Base, entry, new SyncProgress<(long done, long total)>(_ => { }), CancellationToken.None));

        Assert.Contains("Хэш", error.Message);
        // Nothing is extracted when verification fails.
        Assert.False(Directory.Exists(Path.Combine(_root, "Interface", "AddOns", "Foo")));
    }

    /// <summary>
    /// The served bytes go to the handler, and the listed bytes set the manifest's size and hash.
    /// Different arrays make the staged download fail verification.
    /// </summary>
    private Manifest LauncherManifest(string? minVersion, byte[] served, byte[] listed)
    {
        _server.Files["/current/LauncherApp.exe"] = served;
        return new Manifest
        {
            BaseUrl = Base.ToString(),
            LauncherMinVersion = minVersion,
            Files = new[] { new ManifestFile { Path = "LauncherApp.exe", Size = listed.Length, Sha256 = TestSetup.Sha(listed) } }
        };
    }

    private Task<(LauncherUpdateService.StageResult, string?)> StageAsync(Manifest manifest)
        => LauncherUpdateService.StageFromManifestAsync(new HttpClient(_server), manifest, _root,
            new SyncProgress<(long done, long total)>(_ => { }), CancellationToken.None);

    [Fact]
    public async Task LauncherUpdate_NotNeededUnlessTheMinimumVersionIsNewer()
    {
        var exe = Encoding.UTF8.GetBytes("launcher");
        // None of null, 1.0.0 or 0.9.5+build7 is above the running assembly's version, so each
        // returns NotNeeded before any request is made.
        foreach (var version in new[] { null, "1.0.0", "0.9.5+build7" })
        {
            var (result, message) = await StageAsync(LauncherManifest(version, exe, exe));
            Assert.Equal(LauncherUpdateService.StageResult.NotNeeded, result);
            Assert.Null(message);
        }
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task LauncherUpdate_NewerVersionStagesThePendingFile_OnceOnly()
    {
        var exe = Encoding.UTF8.GetBytes("launcher 2.0");
        // 2.0.0-beta is compared as 2.0.0.
        var manifest = LauncherManifest("2.0.0-beta", exe, exe);

        var (result, message) = await StageAsync(manifest);
        Assert.Equal(LauncherUpdateService.StageResult.Staged, result);
        Assert.False(string.IsNullOrWhiteSpace(message));
        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(_root, "LauncherApp.exe.pending")));

        (result, _) = await StageAsync(manifest);
        // The second call finds the verified pending file and returns RequireManualExit without
        // downloading again, so only one request is made in total.
        Assert.Equal(LauncherUpdateService.StageResult.RequireManualExit, result);
        Assert.Single(_server.Requests);
    }

    [Fact]
    public async Task LauncherUpdate_WrongHashFails_AndLeavesNothingPending()
    {
        // 1.1 reads as 1.1.0 and is newer, so a download happens, but the 3-byte served file fails
        // against the 4-byte listed one.
        var (result, message) = await StageAsync(LauncherManifest("1.1", Encoding.UTF8.GetBytes("bad"), Encoding.UTF8.GetBytes("good")));

        Assert.Equal(LauncherUpdateService.StageResult.Failed, result);
        Assert.False(string.IsNullOrWhiteSpace(message));
        // Neither .pending nor .pending.part remains.
        Assert.Empty(Directory.GetFiles(_root, "LauncherApp.exe.pending*"));
        // With nothing pending, no helper is started and the result is false.
        Assert.False(LauncherUpdateService.TryApplyPendingAndExit(_root));
    }
}
