using QuaveLio.Cli.Runtime;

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

/// <summary>
/// The automatic update check that runs before every command except version, update and help: at
/// most once a day, announcing a newer release once and starting its installer once per tag. It
/// writes to stderr and never fails the command the user asked for.
/// </summary>
internal static class AutoUpdater
{
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        if (!UpdateChecker.ShouldRunAutomatically(args))
        {
            return;
        }

        try
        {
            var releaseClient = new ReleaseManifestClient(CliHttpClientFactory.CreateAnonymous(CheckTimeout));
            var checker = new UpdateChecker(releaseClient, new UpdateCheckStateStore(), Console.Error);
            if (await checker.CheckAsync(manual: false, ct) != UpdateCheckResult.UpdateAvailable)
            {
                return;
            }

            var release = await checker.GetLatestReleaseAsync(ct);
            if (release is null || !checker.ShouldTriggerAutoInstall(release.TagName))
            {
                return;
            }

            checker.RecordAutoInstallTriggered(release.TagName);
            var downloads = new ReleaseManifestClient(CliHttpClientFactory.CreateAnonymous(TimeSpan.FromMinutes(5)));
            await new ReleaseInstaller(downloads, Console.Error, Console.Error).InstallAsync(release, ct);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Automatic update check failed: {ex.Message}");
        }
    }
}
