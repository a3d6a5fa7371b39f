/*
 * Picks the installer URL for the running OS and CPU, downloads the file to the temp folder
 * through the manifest client, checks its SHA256 against the release's checksums file, and then
 * starts the platform installer or prints a package-manager command. InstallAsync runs these steps
 * in order, calling TryPickInstaller, ExtractExpectedHash, ComputeSha256Async and LaunchInstaller,
 * and each failure returns its own InstallResult. Every failed hash check deletes the downloaded
 * file, so a file is launched only after its hash matched. Messages go to the two writers given at
 * construction, except in LaunchInstaller, which writes to Console.Error.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace QuaveLio.Cli.Updates;

/// <summary>
/// Downloads an installer from the release manifest, verifies SHA256 against checksums.txt, and launches the native installer (MSI/pkg) or prints install instructions (deb/rpm).
/// </summary>
internal sealed class ReleaseInstaller
{
    private readonly ReleaseManifestClient _releaseClient;
    private readonly TextWriter _out;
    private readonly TextWriter _err;

    public ReleaseInstaller(ReleaseManifestClient releaseClient, TextWriter output, TextWriter error)
    {
        _releaseClient = releaseClient;
        _out = output;
        _err = error;
    }

    /// <summary>
    /// Verification cannot be skipped: a missing checksums URL, an unreadable checksums file, a
    /// missing entry or a different hash each end as ChecksumFailed before anything is launched.
    /// </summary>
    public async Task<InstallResult> InstallAsync(LatestRelease release, CancellationToken ct)
    {
        if (release.Downloads is null)
        {
            _err.WriteLine("Release manifest does not list downloadable installers; visit https://cli-vendor.example/cli.php to install manually.");
            return InstallResult.NoInstaller;
        }

        // TryPickInstaller sets the kind even when no URL was found, so on Windows this message
        // reads "kind=Msi" although the result is a failure.
        if (!TryPickInstaller(release.Downloads, out var installerUrl, out var installerKind, out var assetSuffix))
        {
            _err.WriteLine($"No matching installer for this OS/architecture (kind={installerKind}). Visit https://cli-vendor.example/cli.php to install manually.");
            return InstallResult.NoInstaller;
        }

        // AbsolutePath leaves out any query string, so ".../v2/setup.msi?x=1" gives "setup.msi",
        // which is the name ExtractExpectedHash looks for.
        var installerFileName = Path.GetFileName(new Uri(installerUrl!).AbsolutePath);
        if (string.IsNullOrWhiteSpace(installerFileName))
        {
            // Fallback when the URL path ends in a slash, for example
            // "pelvora-cli-linux-x64.deb"; such a name is only found if checksums.txt lists it.
            installerFileName = $"pelvora-cli-{assetSuffix}.{installerKind.ToString().ToLowerInvariant()}";
        }

        // The tag is part of the temp name so downloads of different releases do not share a path,
        // for example "pelvora-update-v2.1.0-setup.msi".
        var targetPath = Path.Combine(Path.GetTempPath(), $"pelvora-update-{release.TagName}-{installerFileName}");
        _out.WriteLine($"Downloading {installerFileName} ({installerUrl}) ...");

        // DownloadAsync returns false only for a non-success HTTP status; network and file errors
        // propagate to the caller as exceptions.
        if (!await _releaseClient.DownloadAsync(installerUrl!, targetPath, progress: null, ct).ConfigureAwait(false))
        {
            _err.WriteLine($"Failed to download installer from {installerUrl}.");
            return InstallResult.DownloadFailed;
        }

        if (!string.IsNullOrWhiteSpace(release.ChecksumsUrl))
        {
            var checksums = await _releaseClient.GetTextAsync(release.ChecksumsUrl, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(checksums))
            {
                _err.WriteLine("Could not fetch checksums.txt; refusing to launch unverified installer.");
                TryDelete(targetPath);
                return InstallResult.ChecksumFailed;
            }

            var expected = ExtractExpectedHash(checksums, installerFileName);
            if (expected is null)
            {
                _err.WriteLine($"checksums.txt has no entry for {installerFileName}; refusing to launch unverified installer.");
                TryDelete(targetPath);
                return InstallResult.ChecksumFailed;
            }

            var actual = await ComputeSha256Async(targetPath, ct).ConfigureAwait(false);
            // ComputeSha256Async returns lowercase hex, and the comparison ignores case, so an
            // uppercase hash in the checksums file still matches.
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                _err.WriteLine($"SHA256 mismatch for {installerFileName}. Expected {expected}, got {actual}. Refusing to launch.");
                TryDelete(targetPath);
                return InstallResult.ChecksumFailed;
            }
        }
        else
        {
            _err.WriteLine("Release manifest has no checksumsUrl; refusing to launch unverified installer.");
            TryDelete(targetPath);
            return InstallResult.ChecksumFailed;
        }

        _out.WriteLine($"Verified. Launching installer: {targetPath}");
        // For deb and rpm, LaunchInstaller prints a command and returns false, so those platforms
        // end as LaunchFailed and the verified file stays in the temp folder for manual install.
        if (!LaunchInstaller(targetPath, installerKind))
        {
            _err.WriteLine($"Could not launch installer automatically. Run it manually: {targetPath}");
            return InstallResult.LaunchFailed;
        }

        _out.WriteLine("The platform installer will prompt for confirmation.");
        _out.WriteLine("Close this terminal and reopen it after the installer completes.");
        return InstallResult.Launched;
    }

    /// <summary>
    /// Defaults are assigned first so every out parameter is set on each path. Any architecture
    /// other than Arm64 gets the x64 asset, for example an x86 process on Windows picks WindowsX64.
    /// On an OS other than Windows, macOS or Linux, kind stays Unknown and the URL stays null, so
    /// the result is false.
    /// </summary>
    internal static bool TryPickInstaller(ReleaseDownloads downloads, out string? url, out InstallerKind kind, out string assetSuffix)
    {
        url = null;
        kind = InstallerKind.Unknown;
        assetSuffix = string.Empty;

        var arch = RuntimeInformation.ProcessArchitecture;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            kind = InstallerKind.Msi;
            if (arch == Architecture.Arm64)
            {
                url = downloads.WindowsArm64;
                assetSuffix = "windows-arm64";
            }
            else
            {
                url = downloads.WindowsX64;
                assetSuffix = "windows-x64";
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            kind = InstallerKind.Pkg;
            if (arch == Architecture.Arm64)
            {
                url = downloads.MacosArm64;
                assetSuffix = "macos-arm64";
            }
            else
            {
                url = downloads.MacosX64;
                assetSuffix = "macos-x64";
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Prefer deb on Debian-family systems; otherwise use rpm.
            var preferDeb = LinuxPrefersDeb();
            if (arch == Architecture.Arm64)
            {
                kind = preferDeb ? InstallerKind.Deb : InstallerKind.Rpm;
                url = preferDeb ? downloads.LinuxArm64Deb : downloads.LinuxArm64Rpm;
                assetSuffix = "linux-arm64";
            }
            else
            {
                kind = preferDeb ? InstallerKind.Deb : InstallerKind.Rpm;
                url = preferDeb ? downloads.LinuxX64Deb : downloads.LinuxX64Rpm;
                assetSuffix = "linux-x64";
            }
        }

        // A URL that is empty or whitespace counts as missing, the same as null.
        return !string.IsNullOrWhiteSpace(url);
    }

    private static bool LinuxPrefersDeb()
    {
        // Heuristic: Debian-family has /usr/bin/dpkg or /etc/debian_version.
        return File.Exists("/usr/bin/dpkg") || File.Exists("/etc/debian_version");
    }

    /// <summary>
    /// Parses checksums.txt lines in the form "SHA256  filename" (two-space separator, standard sha256sum output).
    /// </summary>
    internal static string? ExtractExpectedHash(string checksumsText, string fileName)
    {
        // Trimming each line also removes a trailing carriage return, so files with CRLF line
        // endings parse the same way.
        foreach (var rawLine in checksumsText.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;

            // The split is at the first double space. For example, "abc123  ./dist/setup.msi"
            // gives hash "abc123" and name "./dist/setup.msi". Lines with only a single space
            // between the fields are skipped.
            var sep = line.IndexOf("  ", StringComparison.Ordinal);
            if (sep < 0) continue;

            var hash = line[..sep].Trim();
            var name = line[(sep + 2)..].Trim();
            if (name.StartsWith("./", StringComparison.Ordinal)) name = name[2..];
            // The "*" prefix is the binary-mode marker that sha256sum writes before the file name.
            if (name.StartsWith("*", StringComparison.Ordinal)) name = name[1..];

            // Only the final path segment is compared, so "dist/setup.msi" matches "setup.msi".
            // The first matching line wins, and the hash text is returned without checking its
            // format.
            if (string.Equals(Path.GetFileName(name), fileName, StringComparison.OrdinalIgnoreCase))
            {
                return hash;
            }
        }

        return null;
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        // The whole downloaded file is read and hashed, and the stream is disposed before the
        // result is returned.
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static bool LaunchInstaller(string installerPath, InstallerKind kind)
    {
        try
        {
            // The MSI runs through msiexec with a passive UI and no reboot. The "runas" verb
            // together with UseShellExecute asks Windows for elevation. A pkg is handed to macOS
            // "open". The path is quoted so that spaces in the temp path survive.
            ProcessStartInfo? psi = kind switch
            {
                InstallerKind.Msi => new ProcessStartInfo
                {
                    FileName = "msiexec",
                    Arguments = $"/i \"{installerPath}\" /passive /norestart",
                    UseShellExecute = true,
                    Verb = "runas"
                },
                InstallerKind.Pkg => new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = $"\"{installerPath}\"",
                    UseShellExecute = false
                },
                InstallerKind.Deb => null,
                InstallerKind.Rpm => null,
                _ => null
            };

            if (psi is null)
            {
                Console.Error.WriteLine(kind == InstallerKind.Deb
                    ? $"Install with: sudo dpkg -i {installerPath}"
                    : $"Install with: sudo rpm -U {installerPath}");
                return false;
            }

            // Process.Start does not wait for the installer, so true means only that the process
            // was started.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception ends up here, for example a declined elevation prompt on Windows, and
            // the method returns false.
            Console.Error.WriteLine($"Could not launch installer: {ex.Message}");
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        // Errors from deletion are swallowed, so a locked file never replaces the checksum failure
        // that led to the delete.
        try { File.Delete(path); }
        catch
        {
            // Best effort.
        }
    }
}
