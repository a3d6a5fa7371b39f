using System.Reflection;
using System.Runtime.InteropServices;

namespace QuaveLio.Cli.Runtime;

/// <summary>
/// The running build's version and environment, as shown by <c>pelvora version</c>.
/// </summary>
internal static class CliRuntimeInfo
{
    /// <summary>
    /// The informational version of this assembly, e.g. "1.0.0"; parses as a ReleaseVersion.
    /// </summary>
    public static string Version { get; } =
        typeof(CliRuntimeInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(CliRuntimeInfo).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    public static IEnumerable<string> VersionLines()
    {
        yield return $"PELVORA CLI {Version}";
        yield return $"Runtime: {RuntimeInformation.FrameworkDescription}";
        yield return $"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";
    }
}
