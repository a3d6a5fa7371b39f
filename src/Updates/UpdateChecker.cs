/*
 * Decides whether a newer CLI release exists by fetching the latest release and comparing its
 * parsed tag with the running version. A persisted state is shared with the auto-install methods.
 * Its last check time limits automatic checks to one per 24 hours, and its last notified version
 * stops automatic runs from repeating a notice. Manual checks bypass the environment opt-out, the
 * throttle and that suppression, and print a line for each outcome; automatic checks print only
 * the new-version notice.
 */
using QuaveLio.Cli.Runtime;

namespace QuaveLio.Cli.Updates;

internal sealed class UpdateChecker
{
    private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(24);

    private readonly ReleaseManifestClient _releaseClient;

    private readonly UpdateCheckStateStore _stateStore;

    private readonly TextWriter _output;

    private const string InstallPageUrl = "https://downloads.example/cli.php";

    public UpdateChecker(ReleaseManifestClient releaseClient, UpdateCheckStateStore stateStore, TextWriter output)
    {
        _releaseClient = releaseClient;
        _stateStore = stateStore;
        _output = output;
    }

    public static UpdateChecker CreateDefault(TimeSpan timeout)
    {
        return new UpdateChecker(
            new ReleaseManifestClient(CliHttpClientFactory.CreateAnonymous(timeout)),
            new UpdateCheckStateStore(),
            Console.Out);
    }

    public Task<LatestRelease?> GetLatestReleaseAsync(CancellationToken ct)
    {
        return _releaseClient.GetLatestReleaseAsync(ct);
    }

    /// <summary>Whether an auto-install should be started for this release tag.</summary>
    public bool ShouldTriggerAutoInstall(string targetTagName)
    {
        UpdateCheckState state = _stateStore.Load();
        // A tag never recorded, or one that differs in more than letter case, allows the install;
        // "V2" against a stored "v2" does not.
        return !string.Equals(state.LastAutoInstallVersion, targetTagName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Record that an auto-install was triggered for this release tag.</summary>
    public void RecordAutoInstallTriggered(string targetTagName)
    {
        // If Load or Save throws, nothing is stored, so ShouldTriggerAutoInstall will allow the
        // same tag again.
        try
        {
            UpdateCheckState state = _stateStore.Load();
            _stateStore.Save(state with { LastAutoInstallVersion = targetTagName });
        }
        catch
        {
            // Best-effort only.
        }
    }

    public async Task<UpdateCheckResult> CheckAsync(bool manual, CancellationToken ct)
    {
        if (!manual && IsDisabledByEnvironment())
        {
            return UpdateCheckResult.Skipped;
        }

        UpdateCheckState state = _stateStore.Load();
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // For example, a check 23 hours ago skips and one 25 hours ago runs; a stored time later
        // than now gives a negative gap and also skips.
        if (!manual
            && state.LastCheckedUtc is { } lastChecked
            && now - lastChecked < AutomaticCheckInterval)
        {
            return UpdateCheckResult.Skipped;
        }

        LatestRelease? latest;
        try
        {
            latest = await _releaseClient.GetLatestReleaseAsync(ct).ConfigureAwait(false);
            // The check time is saved on failure too, so an unreachable server is retried after
            // the interval rather than on every run.
            SaveState(state with { LastCheckedUtc = now });
        }
        catch
        {
            SaveState(state with { LastCheckedUtc = now });
            if (manual)
            {
                _output.WriteLine("Could not check for PELVORA CLI updates. Try again later.");
            }

            return UpdateCheckResult.Unavailable;
        }

        if (latest == null)
        {
            if (manual)
            {
                _output.WriteLine("Could not check for PELVORA CLI updates. Try again later.");
            }

            return UpdateCheckResult.Unavailable;
        }

        // If either version string fails to parse, the versions cannot be ordered; a manual run
        // still shows the raw tag and links.
        if (!ReleaseVersion.TryParse(latest.TagName, out ReleaseVersion? latestVersion)
            || !ReleaseVersion.TryParse(CliRuntimeInfo.Version, out ReleaseVersion? currentVersion))
        {
            if (manual)
            {
                _output.WriteLine("Latest PELVORA CLI release: " + latest.TagName);
                _output.WriteLine("Release info: " + latest.ReleaseNotesUrl);
                _output.WriteLine("Installers: " + InstallPageUrl);
            }

            return UpdateCheckResult.Unavailable;
        }

        // Zero or less means the running version is the same or newer, so a local build ahead of
        // the release reports Current.
        if (latestVersion.CompareTo(currentVersion) <= 0)
        {
            if (manual)
            {
                _output.WriteLine($"PELVORA CLI is up to date ({CliRuntimeInfo.Version}).");
            }

            return UpdateCheckResult.Current;
        }

        // The comparison uses the same ToString form that gets saved, so each newer version is
        // announced once across automatic runs; UpdateAvailable is returned even when the notice
        // is suppressed.
        if (manual || !string.Equals(state.LastNotifiedVersion, latestVersion.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            _output.WriteLine($"A newer PELVORA CLI is available: {latestVersion} (current: {CliRuntimeInfo.Version}).");
            _output.WriteLine("Download the native installer: " + InstallPageUrl);
            _output.WriteLine("Release info: " + latest.ReleaseNotesUrl);
            SaveState(state with { LastCheckedUtc = now, LastNotifiedVersion = latestVersion.ToString() });
        }

        return UpdateCheckResult.UpdateAvailable;
    }

    /// <summary>
    /// A help flag anywhere skips the check. So does a first argument without a leading '-' that is
    /// version, update or help in any case. No arguments, or only flags, still check; ["--verbose",
    /// "Update"] gives false.
    /// </summary>
    public static bool ShouldRunAutomatically(string[] args)
    {
        if (args.Length == 0) return true;
        if (args.Any(a => a == "-h" || a == "--help" || a == "-?")) return false;

        string? command = args.FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
        return command == null
               || !(command.Equals("version", StringComparison.OrdinalIgnoreCase)
                    || command.Equals("update", StringComparison.OrdinalIgnoreCase)
                    || command.Equals("help", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsDisabledByEnvironment()
    {
        string? value = Environment.GetEnvironmentVariable("PELVORA_CLI_NO_UPDATE_CHECK");
        // Matching is exact, so "True" or "yes" leave the check enabled; the second variable
        // disables only with 0, false or FALSE.
        if (value == "1" || value == "true" || value == "TRUE")
        {
            return true;
        }

        value = Environment.GetEnvironmentVariable("PELVORA_CLI_UPDATE_CHECK");
        if (value == "0" || value == "false" || value == "FALSE")
        {
            return true;
        }

        return false;
    }

    private void SaveState(UpdateCheckState state)
    {
        try
        {
            _stateStore.Save(state);
        }
        catch
        {
            // Best-effort cache write.
        }
    }
}
