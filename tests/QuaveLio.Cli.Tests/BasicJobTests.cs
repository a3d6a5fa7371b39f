/*
 * Runs the built CLI through the shared signed-in PortalFixture. It checks the version banner, the
 * embedded skill list and skill export, including the exit codes for an existing target file and
 * for an unknown skill name.
 */
using Xunit;

namespace QuaveLio.Cli.Tests;

[Collection("portal")]
public sealed class BasicJobTests(PortalFixture portal)
{
    [Fact]
    public void VersionPrintsNameRuntimeAndOs()
    {
        var result = portal.Run("version");
        Assert.Equal(0, result.ExitCode);
        Assert.StartsWith("PELVORA CLI 1.0.0\nRuntime: .NET 10", result.Out);
        Assert.Contains("OS: ", result.Out);
    }

    [Fact]
    public void SkillListNamesTheEmbeddedSkill()
    {
        var result = portal.Run("skill", "list");
        Assert.Equal(0, result.ExitCode);
        Assert.Equal("pelvora-scripting\n", result.Out);
    }

    [Fact]
    public void SkillExportWritesTheSkillAndRefusesUnknownNamesAndExistingFiles()
    {
        var home = Repo.TempDir();
        // A fresh empty home is used here. The harness makes home the working directory, so the
        // export lands at home/SKILL.md.
        var written = portal.Stub.Run(home, "skill", "export", "--name", "pelvora-scripting");
        Assert.Equal(0, written.ExitCode);
        Assert.StartsWith("---\nname: pelvora-scripting", File.ReadAllText(Path.Combine(home, "SKILL.md")));

        var exists = portal.Stub.Run(home, "skill", "export", "--name", "pelvora-scripting");
        Assert.Equal(3, exists.ExitCode);
        Assert.Contains("Pass --force to replace it.", exists.Err);
        Assert.Equal(0, portal.Stub.Run(home, "skill", "export", "--name", "pelvora-scripting", "--force").ExitCode);

        // The unknown name must fail with exit code 2 before the relative --out path is ever
        // written.
        var unknown = portal.Stub.Run(home, "skill", "export", "--name", "nope", "--out", "x.md");
        Assert.Equal(2, unknown.ExitCode);
        Assert.Contains("Unknown skill 'nope'.", unknown.Err);
        Assert.False(File.Exists(Path.Combine(home, "x.md")));
    }
}
