using System.Text.Json.Serialization;

namespace LauncherApp.Models;

/// <summary>
/// Patch manifest. Paths in Files and Delete are relative to the game root, may use either slash,
/// and are filtered by PatchService before use.
/// </summary>
public sealed class Manifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; init; } = "";

    /// <summary>Корень CDN, куда лаунчер приклеивает относительный path из files[].</summary>
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; init; } = "";

    [JsonPropertyName("ignoreLocalPaths")]
    public string[] IgnoreLocalPaths { get; init; } = Array.Empty<string>();

    /// <summary>Минимально поддерживаемая версия лаунчера (семвер).</summary>
    [JsonPropertyName("launcherMinVersion")]
    public string? LauncherMinVersion { get; init; }

    /// <summary>Локальные пути для удаления (папки или файлы), только не защищённые.</summary>
    [JsonPropertyName("delete")]
    public string[] Delete { get; init; } = Array.Empty<string>();

    /// <summary>
    /// BuildPlan skips entries with an empty path, a size of zero or less, or a path that leaves
    /// the game root.
    /// </summary>
    [JsonPropertyName("files")]
    public ManifestFile[] Files { get; init; } = Array.Empty<ManifestFile>();
}

/// <summary>
/// Size is the only thing BuildPlan compares against the local file. Sha256 is checked only on
/// freshly downloaded data.
/// </summary>
public sealed class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";
}
