/*
 * Fetches and deserializes the patch server's manifest. A missing file, a failed request or
 * invalid JSON all give null, while a cancelled token still lets its exception through.
 */
using System.Net.Http.Json;
using LauncherApp.Models;

namespace LauncherApp.Services;

public sealed class ManifestService
{
    private readonly HttpClient _http;

    public ManifestService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>manifest.json с patch-сервера; null, если запрос или разбор не удался.</summary>
    public async Task<Manifest?> DownloadManifestAsync(Uri uri, CancellationToken ct)
    {
        try
        {
            return await _http.GetFromJsonAsync<Manifest>(uri, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
