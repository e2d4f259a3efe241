/*
 * Holds the result of comparing a manifest with the local client folder: files to fetch from the
 * base URI, existing relative paths to remove, and the byte total.
 */
namespace LauncherApp.Models;

public sealed class PatchPlan
{
    public required string ManifestVersion { get; init; }
    public required Uri BaseUri { get; init; } // e.g. https://cdn.example.com/client/current/
    public required string GameRoot { get; init; }

    public required IReadOnlyList<ManifestFile> ToDownload { get; init; }
    public required IReadOnlyList<string> ToDelete { get; init; }

    public long TotalBytesToDownload { get; init; }
}
