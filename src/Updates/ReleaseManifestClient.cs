/*
 * Fetches the release descriptor JSON from a fixed address, maps it to a LatestRelease, and
 * provides GET helpers that return text or stream a file to disk, all over the HttpClient passed
 * in. GetLatestReleaseAsync accepts several field spellings for the tag and the notes link. It
 * returns null when either is missing or when the HTTP status is not a success. A non-success
 * status gives null or false instead of an exception, while network and JSON errors are not caught
 * here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaveLio.Cli.Updates;

/// <summary>
/// Fetches the latest.json release descriptor and downloads release assets.
/// </summary>
internal sealed class ReleaseManifestClient
{
    private static readonly Uri LatestReleaseUri = new("https://cli-downloads.example/cli/latest.json");
    /// <summary>
    /// Web defaults match property names without regard to case, and the explicit JsonPropertyName
    /// attributes still decide which keys are read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public ReleaseManifestClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<LatestRelease?> GetLatestReleaseAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, LatestReleaseUri);
        request.Headers.Accept.ParseAdd("application/json");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // A JSON body of null deserializes to null, which the null-conditional reads below turn
        // into a null result.
        var payload = await JsonSerializer.DeserializeAsync<ReleaseManifestResponse>(stream, JsonOptions, ct)
            .ConfigureAwait(false);

        var tag = payload?.EffectiveTagName;
        // The notes link falls back to "html_url" when "releaseNotesUrl" is absent.
        var notes = payload?.ReleaseNotesUrl ?? payload?.HtmlUrl;
        if (string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(notes))
        {
            return null;
        }

        // A missing "downloads" object stays null, which InstallAsync reports as having no
        // installer. Otherwise each URL is copied field by field.
        var downloads = payload!.Downloads is null
            ? null
            : new ReleaseDownloads(
                WindowsX64: payload.Downloads.WindowsX64,
                WindowsArm64: payload.Downloads.WindowsArm64,
                MacosX64: payload.Downloads.MacosX64,
                MacosArm64: payload.Downloads.MacosArm64,
                LinuxX64Deb: payload.Downloads.LinuxX64Deb,
                LinuxX64Rpm: payload.Downloads.LinuxX64Rpm,
                LinuxArm64Deb: payload.Downloads.LinuxArm64Deb,
                LinuxArm64Rpm: payload.Downloads.LinuxArm64Rpm);

        return new LatestRelease(tag, notes, payload.ChecksumsUrl, downloads);
    }

    public async Task<string?> GetTextAsync(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ReleaseInstaller treats a null result, as well as a blank body, as a failure to fetch
        // the checksums.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams a release asset to disk. Writes to the target path; caller owns cleanup.
    /// </summary>
    public async Task<bool> DownloadAsync(string url, string targetPath, IProgress<long>? progress, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk instead of being buffered in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // File.Create overwrites any file already at the path, such as an earlier download of the
        // same tag.
        await using var target = File.Create(targetPath);

        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
            // Progress is cumulative, so after two full 81920-byte reads it reports 163840.
            progress?.Report(total);
        }

        // True means the stream ended; the written length is not compared with any expected size.
        return true;
    }

    private sealed class ReleaseManifestResponse
    {
        [JsonPropertyName("version")] public string? Version { get; init; }
        [JsonPropertyName("tagName")] public string? TagName { get; init; }
        [JsonPropertyName("tag_name")] public string? LegacyTagName { get; init; }
        [JsonPropertyName("releaseNotesUrl")] public string? ReleaseNotesUrl { get; init; }
        [JsonPropertyName("html_url")] public string? HtmlUrl { get; init; }
        [JsonPropertyName("checksumsUrl")] public string? ChecksumsUrl { get; init; }
        [JsonPropertyName("downloads")] public ReleaseDownloadsResponse? Downloads { get; init; }

        /// <summary>
        /// Canonical version identifier: "tagName", then "tag_name", then "version".
        /// </summary>
        public string? EffectiveTagName => TagName ?? LegacyTagName ?? Version;
    }

    /// <summary>
    /// Keys that are absent from the JSON leave their URL null, and TryPickInstaller then treats
    /// that platform as having no installer.
    /// </summary>
    private sealed class ReleaseDownloadsResponse
    {
        [JsonPropertyName("windowsX64")] public string? WindowsX64 { get; init; }
        [JsonPropertyName("windowsArm64")] public string? WindowsArm64 { get; init; }
        [JsonPropertyName("macosX64")] public string? MacosX64 { get; init; }
        [JsonPropertyName("macosArm64")] public string? MacosArm64 { get; init; }
        [JsonPropertyName("linuxX64Deb")] public string? LinuxX64Deb { get; init; }
        [JsonPropertyName("linuxX64Rpm")] public string? LinuxX64Rpm { get; init; }
        [JsonPropertyName("linuxArm64Deb")] public string? LinuxArm64Deb { get; init; }
        [JsonPropertyName("linuxArm64Rpm")] public string? LinuxArm64Rpm { get; init; }
    }
}
