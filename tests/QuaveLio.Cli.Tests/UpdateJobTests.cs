/*
 * Checks update reporting and installation against stubs serving different release tags, plus
 * in-process tests of ReleaseInstaller, UpdateChecker and ReleaseVersion. The automatic-check test
 * removes PELVORA_CLI_NO_UPDATE_CHECK, which the harness sets by default, and reads the state file
 * the CLI keeps under its home folder. ReleaseSite replaces the network with a fixed URL-to-body
 * map for the in-process installer test.
 */
using System.Net;
using System.Text.Json;
using QuaveLio.Cli.Updates;
using Xunit;

namespace QuaveLio.Cli.Tests;

[Collection("portal")]
public sealed class UpdateJobTests(PortalFixture portal)
{
    [Fact]
    public void UpdateReportsANewerVersionUpToDateOrThatItCouldNotCheck()
    {
        var home = Repo.TempDir();
        Assert.Contains("A newer PELVORA CLI is available: 9.9.9 (current: 1.0.0).", portal.Stub.Run(home, "update").Out);

        // A second stub on its own ports reports release v1.0.0, equal to the current version. It
        // is disposed when the test ends.
        using var current = new Stub("--release-tag", "v1.0.0");
        Assert.Equal("PELVORA CLI is up to date (1.0.0).\n", current.Run(home, "update").Out);

        // The proxy points at a port with nothing listening, so the release lookup cannot connect.
        // The command still exits 0.
        var offline = portal.Stub.RunWith(home, null, new() { ["HTTPS_PROXY"] = $"http://127.0.0.1:{Stub.FreePort()}" }, "update");
        Assert.Equal(0, offline.ExitCode);
        Assert.Equal("Could not check for PELVORA CLI updates. Try again later.\n", offline.Out);
    }

    [Fact]
    public void UpdateInstallDownloadsAndVerifiesTheInstaller()
    {
        var result = portal.Stub.Run(Repo.TempDir(), "update", "--install");
        // The expected asset is the Linux x64 .deb, so this test assumes that platform. The
        // download lands in the temp folder under a name built from the tag and the asset.
        var installer = Path.Combine(Path.GetTempPath(), "pelvora-update-v9.9.9-pelvora-cli-linux-x64.deb");
        Assert.Contains($"Verified. Launching installer: {installer}", result.Out);
        Assert.Contains($"Install with: sudo dpkg -i {installer}", result.Err);
        Assert.StartsWith("Stand-in installer pelvora-cli-linux-x64.deb", File.ReadAllText(installer));
    }

    [Fact]
    public async Task AChecksumMismatchRefusesAndDeletesTheDownload()
    {
        var site = new ReleaseSite(new()
        {
            ["https://r.example/pelvora-cli-linux-x64.deb"] = "installer",
            ["https://r.example/checksums.txt"] = new string('0', 64) + "  pelvora-cli-linux-x64.deb\n",
        });
        var url = "https://r.example/pelvora-cli-linux-x64.deb";
        // All eight download slots point at one URL, so whichever asset the installer picks, it
        // downloads the same body.
        var release = new LatestRelease("v0.0.1-test", "notes", "https://r.example/checksums.txt",
            new ReleaseDownloads(url, url, url, url, url, url, url, url));
        var error = new StringWriter();

        var result = await new ReleaseInstaller(new ReleaseManifestClient(new HttpClient(site)), new StringWriter(), error).InstallAsync(release, default);

        Assert.Equal(InstallResult.ChecksumFailed, result);
        Assert.Contains("SHA256 mismatch for pelvora-cli-linux-x64.deb.", error.ToString());
        // A failed check must also remove the downloaded file.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "pelvora-update-v0.0.1-test-pelvora-cli-linux-x64.deb")));
    }

    [Fact]
    public void AutomaticCheckRunsDailyAnnouncesOnceAndInstallsOncePerTag()
    {
        var home = Repo.TempDir();
        var automatic = new Dictionary<string, string?> { ["PELVORA_CLI_NO_UPDATE_CHECK"] = null };
        var first = portal.Stub.RunWith(home, null, automatic, "skill", "list");
        Assert.Equal("pelvora-scripting\n", first.Out);
        Assert.Contains("A newer PELVORA CLI is available: 9.9.9", first.Err);
        Assert.Contains("Install with: sudo dpkg -i", first.Err);
        // A second run soon after prints nothing, because version 9.9.9 was already announced.
        Assert.Equal("", portal.Stub.RunWith(home, null, automatic, "skill", "list").Err);

        var statePath = Path.Combine(home, "pelvora-cli", "update-check.json");
        var state = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(statePath))!;
        Assert.Equal(("9.9.9", "v9.9.9"), (state["lastNotifiedVersion"], state["lastAutoInstallVersion"]));
        // Backdating the last check by two days forces a new check on the next run. That run stays
        // silent because the tag was already announced and installed, but it must rewrite
        // lastCheckedUtc.
        state["lastCheckedUtc"] = DateTimeOffset.UtcNow.AddDays(-2).ToString("O");
        File.WriteAllText(statePath, JsonSerializer.Serialize(state));
        Assert.Equal("", portal.Stub.RunWith(home, null, automatic, "skill", "list").Err);
        Assert.NotEqual(state["lastCheckedUtc"], JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(statePath))!["lastCheckedUtc"]);

        var optedOut = Repo.TempDir();
        // Setting PELVORA_CLI_UPDATE_CHECK to 0 opts out even with the other variable removed, and
        // no state folder is created.
        Assert.Equal("", portal.Stub.RunWith(optedOut, null, new() { ["PELVORA_CLI_NO_UPDATE_CHECK"] = null, ["PELVORA_CLI_UPDATE_CHECK"] = "0" }, "skill", "list").Err);
        Assert.Equal("", portal.Stub.Run(optedOut, "skill", "list").Err);
        Assert.False(Directory.Exists(Path.Combine(optedOut, "pelvora-cli")));
    }

    [Fact]
    public void OnlyOrdinaryCommandsRunTheAutomaticCheck()
    {
        // Empty arguments and a global --json before a command run the check. Help flags, version,
        // help and update (matched regardless of case) do not.
        Assert.True(UpdateChecker.ShouldRunAutomatically([]));
        Assert.True(UpdateChecker.ShouldRunAutomatically(["--json", "portfolio-list"]));
        Assert.False(UpdateChecker.ShouldRunAutomatically(["portfolio-list", "-h"]));
        Assert.False(UpdateChecker.ShouldRunAutomatically(["version"]));
        Assert.False(UpdateChecker.ShouldRunAutomatically(["Update", "--install"]));
        Assert.False(UpdateChecker.ShouldRunAutomatically(["help"]));
    }

    [Fact]
    public void ReleaseVersionsOrderNumericallyWithPreReleasesFirst()
    {
        static ReleaseVersion V(string tag) => ReleaseVersion.TryParse(tag, out var v) ? v : throw new FormatException(tag);

        // Version parts compare as numbers, so 10 beats 9. A leading v or V, a missing patch and
        // +build metadata make no difference. A pre-release sorts below its release, and
        // pre-release parts compare in order.
        Assert.True(V("v2.10.0").CompareTo(V("v2.9.1")) > 0);
        Assert.Equal(0, V("V2.1").CompareTo(V("2.1.0+build.7")));
        Assert.True(V("v2.1.0-beta.1").CompareTo(V("v2.1.0")) < 0);
        Assert.True(V("v2.1.0-beta.2").CompareTo(V("v2.1.0-beta.1")) > 0);
        Assert.Equal("2.1.0-rc.1", V("v2.1.0-rc.1").ToString());
        Assert.False(ReleaseVersion.TryParse("latest", out _));
        Assert.False(ReleaseVersion.TryParse("v2.1.0-", out _));
    }

    [Fact]
    public void ChecksumsAcceptDotSlashStarAndAnyCaseAndMissEntriesNotListed()
    {
        var checksums = "aaa  other.deb\nbbb pelvora.deb\nccc  ./pelvora.deb\nddd  *pelvora.rpm\n";
        // The ./ and * prefixes are stripped before matching, file names match regardless of case,
        // and a name with no line gives null.
        Assert.Equal("ccc", ReleaseInstaller.ExtractExpectedHash(checksums, "pelvora.deb"));
        Assert.Equal("ddd", ReleaseInstaller.ExtractExpectedHash(checksums, "PELVORA.RPM"));
        Assert.Null(ReleaseInstaller.ExtractExpectedHash(checksums, "pelvora.msi"));
    }

    /// <summary>Serves fixed files for in-process ReleaseManifestClient calls.</summary>
    private sealed class ReleaseSite(Dictionary<string, string> files) : HttpMessageHandler
    {
        /// <summary>
        /// Looks up the full request URI. Anything not in the map gets a 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
