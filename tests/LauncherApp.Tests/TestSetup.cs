using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Headless;
using LauncherApp;
using LauncherApp.Models;
using LauncherApp.Utils;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(LauncherApp.Tests.TestSetup))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LauncherApp.Tests;

public static class TestSetup
{
    /// <summary>The launcher's own App under the headless platform, drawing with Skia so its fonts load.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Points the launcher at the stand-in patch server (stubs/patch-server/start.sh) and keeps its
    /// settings file out of the user's folder; runs before any launcher type is touched.
    /// </summary>
    [ModuleInitializer]
    public static void Init()
    {
        Environment.SetEnvironmentVariable("LAUNCHER_PATCH_URL", "http://127.0.0.1:8765/current/");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("launcher-config").FullName);
    }

    /// <summary>The files the stand-in patch server serves under current/.</summary>
    public static string StubFiles
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent!;
            return Path.Combine(dir.FullName, "stubs", "patch-server", "files", "current");
        }
    }

    /// <summary>A client folder holding an outdated Wow.exe, saved in the settings as the game path.</summary>
    public static async Task<string> OutdatedClientAsync()
    {
        var root = Directory.CreateTempSubdirectory("client").FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "Wow.exe"), "old");
        await JsonStore.WriteAsync(AppPaths.GetSettingsPath(), new LauncherSettings { GamePath = root });
        return root;
    }

    public static async Task UntilAsync(Func<bool> done, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }

    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}

/// <summary>Serves byte arrays by URL path, with Range requests, and records what was asked.</summary>
public sealed class FakeHandler : HttpMessageHandler
{
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<HttpRequestMessage> Requests { get; } = new();
    public Action<HttpRequestMessage>? OnRequest { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        OnRequest?.Invoke(request);
        if (!Files.TryGetValue(request.RequestUri!.AbsolutePath, out var body))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));

        var from = (int)(request.Headers.Range?.Ranges.First().From ?? 0);
        return Task.FromResult(new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(body[from..])
        });
    }
}
