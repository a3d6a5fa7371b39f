using System.Runtime.InteropServices;

namespace QuaveLio.Cli.Auth;

/// <summary>
/// Resolves the on-disk root for all CLI-managed state. Per-portal profiles
/// live under {root}/profiles/.
///
/// The root is platform-specific:
///   Windows: %LOCALAPPDATA%\pelvora-cli (not a roaming dir, so token caches don't follow the user across machines)
///   macOS:   ~/Library/Application Support/pelvora-cli
///   Linux:   $XDG_CONFIG_HOME/pelvora-cli (~/.config/pelvora-cli when $XDG_CONFIG_HOME is unset)
///
/// Tests substitute a temp directory through <see cref="UseCacheDirectoryForTests"/>.
/// That single override drives every derived path (profiles dir, slug paths) so the
/// production code path doesn't have a separate test backdoor.
/// </summary>
internal static class ProfilePaths
{
    /// <summary>Test override for the state root; ignored when blank.</summary>
    private static string? CacheDirectoryOverride { get; set; }

    public static IDisposable UseCacheDirectoryForTests(string path)
    {
        // The previous value is captured so nested overrides unwind to the right root when
        // disposed in reverse order.
        var previous = CacheDirectoryOverride;
        CacheDirectoryOverride = path;
        return new RestoreCacheDirectory(() => CacheDirectoryOverride = previous);
    }

    /// <summary>Root for all per-CLI state. Created lazily by callers.</summary>
    public static string CacheDirectory
    {
        get
        {
            // The override is process-wide static state, so tests that set it concurrently would
            // see each other's roots.
            if (!string.IsNullOrWhiteSpace(CacheDirectoryOverride))
                return CacheDirectoryOverride!;

            // Unlike macOS and Linux, this uses LocalApplicationData, which is not roaming, so
            // caches stay on one machine.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "pelvora-cli");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library",
                    "Application Support",
                    "pelvora-cli");

            // Linux + BSD + everything else: honor XDG_CONFIG_HOME when present,
            // fall back to ~/.config to match the broader XDG convention used by
            // other CLI tools (gh, kubectl, etc.).
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An empty XDG_CONFIG_HOME is treated as unset and falls back to ~/.config.
            return Path.Combine(
                string.IsNullOrEmpty(xdg)
                    ? Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                          ".config")
                    : xdg,
                "pelvora-cli");
        }
    }

    /// <summary>Directory holding per-portal profile JSON files.</summary>
    public static string ProfilesDirectory
        => Path.Combine(CacheDirectory, "profiles");

    private sealed class RestoreCacheDirectory : IDisposable
    {
        private Action restore;
        private bool disposed;

        public RestoreCacheDirectory(Action restore)
        {
            this.restore = restore;
        }

        public void Dispose()
        {
            // Repeated Dispose calls restore only once, so a second dispose cannot undo a newer
            // override set after the first.
            if (disposed)
                return;

            restore();
            disposed = true;
        }
    }
}
