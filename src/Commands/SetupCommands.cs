/*
 * Runs the default setup workflow for an optional portal and uses its returned integer as the
 * process exit code.
 */
using QuaveLio.Cli.Setup;

namespace QuaveLio.Cli.Commands;

public class SetupCommands
{
    public async Task Setup(
        string? portal = null,
        CancellationToken ct = default)
    {
        Environment.ExitCode = await SetupWorkflow.CreateDefault().RunAsync(portal, ct);
    }
}
