/*
 * Backs two commands that read markdown files embedded in the CLI assembly. skill list prints the
 * names EnumerateSkillNames derives from matching resource names, and skill export opens the
 * resource for one name and copies its bytes to a file. Errors are written to standard error with
 * Environment.ExitCode set, not thrown.
 */
namespace QuaveLio.Cli.Commands;

/// <summary>
/// Lists and exports markdown guidance embedded as manifest resources named
/// "QuaveLio.Cli.Skills.&lt;name&gt;.md". Exit codes: 1 none embedded, 2 bad or unknown name, 3
/// file exists without force.
/// </summary>
public class SkillCommands
{
    private const string ResourcePrefix = "QuaveLio.Cli.Skills.";
    private const string ResourceSuffix = ".md";

    [ConsoleAppFramework.Command("skill list")]
    public void SkillList()
    {
        var names = EnumerateSkillNames().ToList();
        if (names.Count == 0)
        {
            Console.Error.WriteLine("No skills are embedded in this build.");
            Environment.ExitCode = 1;
            return;
        }

        // Names print one per line, in the order the assembly reports its resources.
        foreach (var name in names)
        {
            Console.WriteLine(name);
        }
    }

    [ConsoleAppFramework.Command("skill export")]
    public void SkillExport(string name, string? @out = null, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            Console.Error.WriteLine("Skill name is required. Run `pelvora skill list` to see available skills.");
            Environment.ExitCode = 2;
            return;
        }

        // The name is spliced in unchanged, so "intro" looks up "QuaveLio.Cli.Skills.intro.md".
        var resourceName = ResourcePrefix + name + ResourceSuffix;
        using var stream = typeof(SkillCommands).Assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            Console.Error.WriteLine(
                $"Unknown skill '{name}'. Run `pelvora skill list` to see available skills.");
            Environment.ExitCode = 2;
            return;
        }

        // Without --out, the file is always SKILL.md in the current directory, whatever the
        // skill's name. A relative --out is resolved against the current directory.
        var destination = string.IsNullOrWhiteSpace(@out)
            ? Path.Combine(Directory.GetCurrentDirectory(), "SKILL.md")
            : Path.GetFullPath(@out);

        if (File.Exists(destination) && !force)
        {
            Console.Error.WriteLine(
                $"Refusing to overwrite existing file '{destination}'. Pass --force to replace it.");
            Environment.ExitCode = 3;
            return;
        }

        // Missing parent folders are created. GetDirectoryName gives null for a root path, and
        // that case is skipped.
        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create truncates an existing file, and that point is only reached when --force was
        // given.
        using var outFile = File.Create(destination);
        stream.CopyTo(outFile);
        // On success, the full destination path is the only line written to standard output.
        Console.WriteLine(destination);
    }

    private static IEnumerable<string> EnumerateSkillNames()
    {
        var assembly = typeof(SkillCommands).Assembly;
        var resources = assembly.GetManifestResourceNames();
        foreach (var resource in resources)
        {
            if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal))
            {
                continue;
            }
            if (!resource.EndsWith(ResourceSuffix, StringComparison.Ordinal))
            {
                continue;
            }

            // Strips prefix and suffix, e.g. "QuaveLio.Cli.Skills.intro.md" gives "intro" (20 and
            // 3 characters removed). Names with dots keep them.
            yield return resource.Substring(
                ResourcePrefix.Length,
                resource.Length - ResourcePrefix.Length - ResourceSuffix.Length);
        }
    }
}
