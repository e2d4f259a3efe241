/*
 * Maps a JSON addon catalog: a versioned list of entries. Each entry carries an id, display text,
 * a package reference with its expected SHA-256 and size, and the folders it installs. Missing
 * keys fall back to empty strings, empty arrays, zero, or version "1".
 */
using System.Text.Json.Serialization;

namespace LauncherApp.Models;

public sealed class AddonCatalog
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "1";

    /// <summary>
    /// An absent addons key yields an empty array, not null, so callers can enumerate it directly.
    /// </summary>
    [JsonPropertyName("addons")]
    public AddonCatalogEntry[] Addons { get; init; } = Array.Empty<AddonCatalogEntry>();
}

public sealed class AddonCatalogEntry
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("package")]
    public string Package { get; init; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>Папки, которые ставит аддон (например Interface/AddOns/DBM-Core), для удаления.</summary>
    [JsonPropertyName("folders")]
    public string[] Folders { get; init; } = Array.Empty<string>();
}
