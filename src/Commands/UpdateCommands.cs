/*
 * Runs a manual update check and, with --install, downloads and launches the newest release.
 */
namespace QuaveLio.Cli.Commands;

using QuaveLio.Cli.Runtime;
using QuaveLio.Cli.Updates;

public class UpdateCommands
{
    public async Task Update(bool install = false, CancellationToken ct = default)
    {
        var checker = UpdateChecker.CreateDefault(TimeSpan.FromSeconds(10));
        var result = await checker.CheckAsync(manual: true, ct: ct);

        // Without --install, or when no update is available, the command ends after the check and
        // leaves the exit code unchanged.
        if (!install)
        {
            return;
        }

        if (result != UpdateCheckResult.UpdateAvailable)
        {
            return;
        }

        var manifest = await checker.GetLatestReleaseAsync(ct);
        if (manifest is null)
        {
            Console.Error.WriteLine("Could not fetch the release manifest.");
            Environment.ExitCode = 1;
            return;
        }

        // The download client is given five minutes, against the ten seconds given to the checker.
        var http = CliHttpClientFactory.CreateAnonymous(TimeSpan.FromMinutes(5));
        var installer = new ReleaseInstaller(new ReleaseManifestClient(http), Console.Out, Console.Error);
        var installResult = await installer.InstallAsync(manifest, ct);
        // Any result other than Launched sets exit code 1.
        if (installResult != InstallResult.Launched)
        {
            Environment.ExitCode = 1;
        }
    }
}
