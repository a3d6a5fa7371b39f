/*
 * Prints each line from CliRuntimeInfo.VersionLines to standard output, in order.
 */
namespace QuaveLio.Cli.Commands;

using QuaveLio.Cli.Runtime;

public class VersionCommands
{
    public void Version()
    {
        foreach (var line in CliRuntimeInfo.VersionLines())
        {
            Console.WriteLine(line);
        }
    }
}
