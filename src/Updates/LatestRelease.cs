using System.Text.Json.Serialization;

namespace QuaveLio.Cli.Updates;

/// <summary>
/// JSON body describing the latest release.
/// </summary>
internal sealed record LatestRelease(
    [property: JsonPropertyName("tag_name")] string TagName,
    [property: JsonPropertyName("release_notes_url")] string ReleaseNotesUrl,
    [property: JsonPropertyName("checksums_url")] string ChecksumsUrl,
    [property: JsonPropertyName("downloads")] ReleaseDownloads Downloads);
