using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaveLio.Cli.Http;

namespace QuaveLio.Cli.Updates;

/// <summary>
/// Skipped means no check ran; Unavailable means a check was attempted but gave no answer.
/// </summary>
internal enum UpdateCheckResult
{
    Skipped,
    Current,
    UpdateAvailable,
    Unavailable
}

internal enum InstallResult
{
    Launched,
    NoInstaller,
    DownloadFailed,
    ChecksumFailed,
    LaunchFailed
}

/// <summary>
/// Unknown is the default value.
/// </summary>
internal enum InstallerKind
{
    Unknown,
    Msi,
    Pkg,
    Deb,
    Rpm
}
