/*
 * Downloads the news text as a raw string. Request failures give an empty string, but cancellation
 * through the token still throws.
 */
namespace LauncherApp.Services;

public sealed class NewsService
{
    private readonly HttpClient _http;

    public NewsService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Текст news.md; пустая строка, если скачать не вышло.</summary>
    public async Task<string> DownloadNewsAsync(Uri uri, CancellationToken ct)
    {
        try
        {
            return await _http.GetStringAsync(uri, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return "";
        }
    }
}
