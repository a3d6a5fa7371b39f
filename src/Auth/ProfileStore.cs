using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaveLio.Cli.Auth;

/// <summary>
/// Disk-backed Portal profiles keyed by normalized <c>host:port</c>.
///
/// On-disk layout:
///   {root}/profiles/{host}.json     -- TenantConfig, one per portal
///   {root}/last-profile.json        -- Last-used portal pointer
///
/// <c>{host}</c> is the normalized endpoint with <c>:</c> replaced by <c>%3A</c> so it's
/// filesystem-safe on Windows too (e.g. <c>localhost%3A5001</c>).
/// </summary>
/// <remarks>
/// Writes go to a temp file that is then moved over the target. Concurrent
/// writers from separate processes are not coordinated: last writer wins.
/// </remarks>
internal static class ProfileStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// Returns the cached config for <paramref name="portalAddress"/> or
    /// <c>null</c> if no profile has been saved yet (or the file is corrupt).
    /// The address is expected in normalized form (see <see cref="NormalizeAddress"/>).
    /// </summary>
    public static TenantConfig? TryLoad(string portalAddress)
    {
        var path = ProfilePath(portalAddress);

        if (!File.Exists(path))
            return null;

        try
        {
            using var fs = File.OpenRead(path);
            var profile = JsonSerializer.Deserialize<ProfileFile>(fs, JsonOpts);
            return profile?.ToTenantConfig();
        }
        catch (JsonException)
        {
            // Corrupt profile -- treat as absent so the user gets the
            // friendly "no profile" error and can re-run pelvora setup.
            return null;
        }
    }

    /// <summary>
    /// Persists <paramref name="config"/> as the profile for
    /// <paramref name="portalAddress"/>. Caller is expected to have normalized
    /// the address through <see cref="NormalizeAddress"/> already.
    /// </summary>
    public static void Save(string portalAddress, TenantConfig config)
    {
        Directory.CreateDirectory(ProfilePaths.ProfilesDirectory);

        var path = ProfilePath(portalAddress);
        var file = ProfileFile.From(portalAddress, config);

        // Atomic write: serialize to a sibling temp file, then move
        // atomically. Avoids leaving a half-written file if the CLI is
        // killed mid-write (Ctrl+C during MSAL sign-in, power loss, etc.).
        var tempPath = path + ".tmp";
        using (var fs = File.Create(tempPath))
        {
            JsonSerializer.Serialize(fs, file, JsonOpts);
        }

        // Overwrite is required so re-running setup for the same portal replaces the existing
        // profile rather than throwing.
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Deletes the disk record for <paramref name="portalAddress"/>. Returns true
    /// when a file existed and was removed, false when there was nothing to delete.
    /// </summary>
    public static bool Delete(string portalAddress)
    {
        var path = ProfilePath(portalAddress);
        if (!File.Exists(path))
            return false;

        // If this profile was the active default, drop the last-used pointer too.
        var lastUsed = TryGetLastUsedAddress();
        // Compared before the file is deleted, because the last-used lookup only returns addresses
        // that still have a profile file; checking afterwards would always miss.
        var clearingLastUsed = string.Equals(lastUsed, NormalizeAddress(portalAddress), StringComparison.OrdinalIgnoreCase);

        File.Delete(path);

        if (clearingLastUsed)
            ClearLastUsedAddress();

        return true;
    }

    /// <summary>
    /// Lists every normalized portal address that has a saved profile on disk,
    /// in alphabetical order. Read-only directory scan -- never opens the
    /// per-portal MSAL cache.
    /// </summary>
    public static IReadOnlyList<string> ListAddresses()
    {
        var dir = ProfilePaths.ProfilesDirectory;
        if (!Directory.Exists(dir))
            return [];

        // Every *.json file counts as a profile, so stray JSON dropped into the profiles directory
        // shows up as an address; leftover .tmp files do not match.
        return Directory.EnumerateFiles(dir, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => DecodeSlug(n!))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Resolves the effective Portal address for a command invocation.
    /// <list type="bullet">
    ///   <item>If <paramref name="explicit_"/> is set, normalize it and return.
    ///         (Doesn't verify a profile exists -- the caller does that via TryLoad.)</item>
    ///   <item>Otherwise read <c>last-profile.json</c>. If it points at a saved profile, return its address.</item>
    ///   <item>Otherwise if there's exactly one profile on disk, return that.</item>
    ///   <item>Otherwise throw with a friendly hint listing whatever exists.</item>
    /// </list>
    /// Pure pointer read, never opens a token cache, never hits MSAL,
    /// never refreshes a token. Cheap enough to call on every command.
    /// </summary>
    public static string ResolveAddress(string? explicit_)
    {
        if (!string.IsNullOrWhiteSpace(explicit_))
            return NormalizeAddress(explicit_);

        var lastUsed = TryGetLastUsedAddress();
        // A pointer to a deleted profile already came back as null, so resolution falls through to
        // the single-profile rule instead of returning a dead address.
        if (!string.IsNullOrWhiteSpace(lastUsed))
            return lastUsed!;

        var all = ListAddresses();
        // With exactly one profile it is the default even when no last-used pointer was ever
        // written.
        return all.Count switch
        {
            0 => throw new InvalidOperationException(
                "No saved profiles. Run `pelvora setup --portal <host>` first."),

            1 => all[0],

            _ => throw new InvalidOperationException(
                "Multiple profiles configured (" + string.Join(", ", all) + "). " +
                "Specify --portal <host> to disambiguate."),
        };
    }

    public static string? TryGetLastUsedAddress()
    {
        var path = LastUsedProfilePath();
        if (!File.Exists(path))
            return null;

        try
        {
            using var fs = File.OpenRead(path);
            var lastUsed = JsonSerializer.Deserialize<LastUsedProfileFile>(fs, JsonOpts);
            if (string.IsNullOrWhiteSpace(lastUsed?.PortalAddress))
                return null;

            var normalized = NormalizeAddress(lastUsed!.PortalAddress);
            // The pointer is trusted only while its profile file still exists; a stale pointer
            // reads as absent rather than as an error.
            return ListAddresses().Contains(normalized, StringComparer.OrdinalIgnoreCase)
                ? normalized
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    public static void SetLastUsedAddress(string portalAddress)
    {
        var normalized = NormalizeAddress(portalAddress);
        // Never records a pointer to a portal without a loadable profile, so a corrupt or missing
        // profile cannot become the default.
        if (TryLoad(normalized) is null)
            return;

        // The pointer lives in the state root, not the profiles directory, so ListAddresses never
        // mistakes it for a profile.
        Directory.CreateDirectory(ProfilePaths.CacheDirectory);

        var path = LastUsedProfilePath();
        var tempPath = path + ".tmp";
        using (var fs = File.Create(tempPath))
        {
            JsonSerializer.Serialize(fs, new LastUsedProfileFile(normalized, DateTimeOffset.UtcNow), JsonOpts);
        }

        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Assemble the one-line hint that tells the user which Portal
    /// was just saved as the effective default. Branches on whether
    /// there are multiple profiles on disk -- the warning is useless
    /// when there's only one profile, since that profile is already
    /// the implicit default.
    /// </summary>
    public static string BuildDefaultProfileHint(string address)
    {
        return ListAddresses().Count > 1
            ? $"'{address}' is now the default Portal for commands without --portal. " +
              "Use `--portal <host>` to switch."
            : "Run `pelvora whoami` to inspect the cached profile.";
    }

    /// <summary>
    /// True when no explicit <c>--portal</c> value was passed and more than one
    /// profile is saved on disk -- the only state in which the implicit-default
    /// hint tells the user something they might not expect.
    /// </summary>
    public static bool ShouldWriteImplicitProfileHint(string? explicitPortal)
    {
        return string.IsNullOrWhiteSpace(explicitPortal) &&
               ListAddresses().Count > 1;
    }

    /// <summary>
    /// Assemble the "Using Portal" success line for the sign-in commands. Pure
    /// helper (no I/O) so the message shape can be unit-tested.
    /// </summary>
    public static string BuildUsingProfileMessage(string address, TenantConfig config)
    {
        return $"Using Portal: {config.DisplayName} ({address})";
    }

    /// <summary>
    /// Normalize a <c>--portal</c> value to the canonical profile key: the
    /// lower-cased host plus a non-default port suffix. Schemes other than
    /// <c>http</c>/<c>https</c> are rejected so typos like <c>htpps://...</c>
    /// don't silently create a duplicate profile file.
    /// </summary>
    public static string NormalizeAddress(string input)
    {
        var trimmed = input.Trim();

        // Accept bare host:port (e.g. "localhost:5001") by prefixing https
        // when there's no scheme attached at all; otherwise honor whatever
        // the caller wrote.
        var withScheme = trimmed.Contains("://", StringComparison.Ordinal)
            ? trimmed
            : $"https://{trimmed}";

        if (!Uri.TryCreate(withScheme, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException(
                $"Could not parse --portal value '{input}'. Expected a host like 'portal.example.com' or 'localhost:5001'.");
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException(
                $"--portal must be an http/https address, got scheme '{uri.Scheme}'.");
        }

        // Only the host and port are kept; path and query are intentionally dropped.
        var host = uri.Host.ToLowerInvariant();
        var defaultPort = uri.Scheme == Uri.UriSchemeHttps ? 443 : 80;

        // Different spellings of the same host and port collapse to one key and hence one profile
        // file and one token cache.
        return uri.Port != defaultPort ? $"{host}:{uri.Port}" : host;
    }

    /// <summary>
    /// Encode a normalized profile key into a filesystem-safe slug. Only the
    /// colon separating host and port is special; replace it with
    /// <c>%3A</c> so directory listings are still readable.
    /// </summary>
    public static string EncodeSlug(string portalAddress)
    {
        // Lower-casing here keeps file names consistent even for an unnormalized key, e.g.
        // "localhost:5001" becomes "localhost%3A5001".
        return portalAddress.ToLowerInvariant().Replace(":", "%3A", StringComparison.Ordinal);
    }

    /// <summary>
    /// The reverse of EncodeSlug for the colon only; case lost in encoding is not restored, which
    /// is harmless because keys are already lower-case.
    /// </summary>
    private static string DecodeSlug(string slug) => slug.Replace("%3A", ":", StringComparison.Ordinal);

    private static string ProfilePath(string portalAddress)
    {
        return Path.Combine(ProfilePaths.ProfilesDirectory, EncodeSlug(portalAddress) + ".json");
    }

    private static string LastUsedProfilePath()
    {
        return Path.Combine(ProfilePaths.CacheDirectory, "last-profile.json");
    }

    private static void ClearLastUsedAddress()
    {
        var path = LastUsedProfilePath();
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// On-disk profile shape: the portal address plus every field of
    /// <see cref="TenantConfig"/>.
    /// </summary>
    private sealed record ProfileFile(
        [property: JsonPropertyName("portalAddress")] string PortalAddress,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("authority")] string Authority,
        [property: JsonPropertyName("instance")] string Instance,
        [property: JsonPropertyName("domain")] string Domain,
        [property: JsonPropertyName("cliClientId")] string CliClientId,
        [property: JsonPropertyName("cliPolicyId")] string CliPolicyId,
        [property: JsonPropertyName("apiScope")] string ApiScope,
        [property: JsonPropertyName("portalBaseUrl")] string PortalBaseUrl)
    {
        public static ProfileFile From(string address, TenantConfig cfg) =>
            new(address,
                cfg.DisplayName,
                cfg.Authority,
                cfg.Instance,
                cfg.Domain,
                cfg.CliClientId,
                cfg.CliPolicyId,
                cfg.ApiScope,
                cfg.PortalBaseUrl);

        /// <summary>
        /// The portal address is not part of TenantConfig; it is dropped on load because the file
        /// name already identifies the portal.
        /// </summary>
        public TenantConfig ToTenantConfig() => new(
            DisplayName,
            Authority,
            Instance,
            Domain,
            CliClientId,
            CliPolicyId,
            ApiScope,
            PortalBaseUrl);
    }

    private sealed record LastUsedProfileFile(
        [property: JsonPropertyName("portalAddress")] string PortalAddress,
        [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset UpdatedAtUtc);
}
