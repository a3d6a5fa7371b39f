using System.Net;
using QuaveLio.Cli.Auth;
using QuaveLio.Cli.Http;
using QuaveLio.Cli.Setup;
using Xunit;

namespace QuaveLio.Cli.Tests;

/// <summary>
/// Facts in one xUnit collection share the PortalFixture and do not run in parallel with each
/// other, so none of them may sign out of or delete the profile in portal.Home.
/// </summary>
[Collection("portal")]
public sealed class AuthJobTests(PortalFixture portal)
{
    [Fact]
    public void SetupSignsInSavesTheProfileAndLaterCommandsReuseTheToken()
    {
        // The fixture's setup result is checked here instead of running setup again; a later
        // command from the same home that prints no "Signing in" shows that the saved token is
        // reused.
        Assert.Equal(0, portal.Setup.ExitCode);
        Assert.Contains("Signed in as Ada Lovelace (ada.lovelace@pelvora-stub.example).", portal.Setup.Out);
        Assert.Contains("Setup complete.", portal.Setup.Out);
        Assert.True(File.Exists(Path.Combine(portal.Home, "pelvora-cli", "last-profile.json")));

        var later = portal.Run("portfolio-list");
        Assert.Equal(0, later.ExitCode);
        Assert.DoesNotContain("Signing in", later.All);
    }

    [Fact]
    public void SetupFailsOnAnUnreachableOrUnconfiguredPortal()
    {
        var home = Repo.TempDir();
        // Nothing is expected to listen on port 1, so the config request cannot connect.
        var unreachable = portal.Stub.Run(home, "setup", "--portal", "localhost:1");
        Assert.Equal(1, unreachable.ExitCode);
        Assert.Contains("Could not reach https://localhost:1/api/cli/config", unreachable.Err);

        using var unconfigured = new Stub("--config-missing", "apiScope,cliClientId");
        var result = unconfigured.Run(home, "setup", "--portal", unconfigured.Address);
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("503 Service Unavailable. The Portal is missing required configuration: cliClientId, apiScope.", result.Err);
        Assert.False(File.Exists(Path.Combine(home, "pelvora-cli", "last-profile.json")));
    }

    [Fact]
    public async Task SetupWhosePingFailsKeepsTheLastUsedPortal()
    {
        using var _ = ProfilePaths.UseCacheDirectoryForTests(Repo.TempDir());
        var config = Config("https://b.example");
        ProfileStore.Save("a.example", config);
        ProfileStore.SetLastUsedAddress("a.example");
        ProfileStore.Save("b.example", config);
        var error = new StringWriter();
        // Login always succeeds here, and ping answers 403 with a space-padded body, which reaches
        // the error output as "no CLI access".
        var workflow = new SetupWorkflow(
            (address, _) => Task.FromResult(new InteractiveLoginResult(address, config, "token", DateTimeOffset.UtcNow)),
            (_, _, _) => Task.FromResult(new PortalPingResult(HttpStatusCode.Forbidden, "Forbidden", " no CLI access ")),
            new StringWriter(),
            error);

        // A b.example profile already exists, yet the failed ping must leave a.example as the
        // last-used address.
        Assert.Equal(1, await workflow.RunAsync("B.example", default));
        Assert.Contains("Setup failed: /api/cli/ping returned 403 Forbidden.", error.ToString());
        Assert.Contains("no CLI access", error.ToString());
        Assert.Equal("a.example", ProfileStore.TryGetLastUsedAddress());
    }

    [Fact]
    public void LoginSignsInAgainAndNeedsAPortalTheFirstTime()
    {
        var login = portal.Run("login");
        Assert.Equal(0, login.ExitCode);
        Assert.Contains($"Signing in to Pelvora Stub Portal ({portal.Stub.Address})...", login.Out);
        Assert.Contains("Signed in as Ada Lovelace", login.Out);

        // A fresh home has no saved profile to fall back on, so login without --portal fails.
        var first = portal.Stub.Run(Repo.TempDir(), "login");
        Assert.Equal(1, first.ExitCode);
        Assert.Contains("First sign-in requires --portal <host>.", first.Err);
    }

    [Fact]
    public void WhoamiShowsTheSignedInProfile()
    {
        var result = portal.Run("whoami");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains($"Portal:       Pelvora Stub Portal ({portal.Stub.Address})", result.Out);
        Assert.Contains($"API base URL: https://{portal.Stub.Address}", result.Out);
        Assert.Contains("Account:      ada.lovelace@pelvora-stub.example", result.Out);
        // The colon of the address localhost:5443 appears as %3A in the cache file name, giving
        // pelvora-cli.msal.cache.localhost%3A5443.
        Assert.Contains($"Token cache:  {portal.Home}/pelvora-cli/pelvora-cli.msal.cache.localhost%3A{portal.Stub.Port}", result.Out);
    }

    [Fact]
    public async Task LogoutRemovesTheCachedAccountAndTheProfile()
    {
        using var own = new Stub();
        var home = Repo.TempDir();
        Assert.Equal(0, own.Run(home, "setup", "--portal", own.Address).ExitCode);
        using var state = ProfilePaths.UseCacheDirectoryForTests(Path.Combine(home, "pelvora-cli"));
        // The config is read before logout, because logout removes the profile; after logout it is
        // still needed to open the MSAL cache and check that no account is left.
        var config = ProfileStore.TryLoad(own.Address)!;

        var result = own.Run(home, "logout");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains($"Signed out of {own.Address} and removed its profile.", result.Out);
        Assert.Empty(ProfileStore.ListAddresses());
        Assert.Null(ProfileStore.TryGetLastUsedAddress());
        Assert.Empty(await (await MsalAuthClient.CreateAsync(config, own.Address)).GetAccountsAsync());
        Assert.Contains("No saved profiles.", own.Run(home, "whoami").Err);
    }

    [Fact]
    public void AddressesNormaliseAndResolveExplicitLastUsedOrOnlyProfile()
    {
        // Whitespace, the https scheme, its port 443, path and query are dropped and the host is
        // lowercased; with http, :443 is kept, and a scheme other than http or https throws.
        Assert.Equal("portal.example.com", ProfileStore.NormalizeAddress(" HTTPS://Portal.Example.com:443/app?x=1 "));
        Assert.Equal("localhost:5001", ProfileStore.NormalizeAddress("localhost:5001"));
        Assert.Equal("portal.example.com:443", ProfileStore.NormalizeAddress("http://portal.example.com:443"));
        Assert.Throws<InvalidOperationException>(() => ProfileStore.NormalizeAddress("ftp://portal.example.com"));

        using var _ = ProfilePaths.UseCacheDirectoryForTests(Repo.TempDir());
        // Resolution order: an explicit address, normalised, is returned even without a profile; a
        // blank address counts as none; with no address, the last-used one wins, then the only
        // profile; with none or several profiles the call throws.
        Assert.Contains("No saved profiles", Assert.Throws<InvalidOperationException>(() => ProfileStore.ResolveAddress(null)).Message);
        Assert.Equal("other.example", ProfileStore.ResolveAddress("Other.Example"));
        ProfileStore.Save("a.example", Config("https://a.example"));
        Assert.Equal("a.example", ProfileStore.ResolveAddress(" "));
        ProfileStore.Save("b.example", Config("https://b.example"));
        Assert.Contains("Multiple profiles configured (a.example, b.example)",
            Assert.Throws<InvalidOperationException>(() => ProfileStore.ResolveAddress(null)).Message);
        ProfileStore.SetLastUsedAddress("B.example");
        Assert.Equal("b.example", ProfileStore.ResolveAddress(null));
        ProfileStore.Delete("b.example");
        Assert.Equal("a.example", ProfileStore.ResolveAddress(null));
    }

    /// <summary>
    /// Only the base URL differs between profiles built here, and the facts using them fake login
    /// and ping or only store profiles.
    /// </summary>
    private static TenantConfig Config(string baseUrl) =>
        new("Portal", "authority", "https://login.example/tfp/", "t.b2clogin.com", "client", "B2C_1_cli", "scope", baseUrl);
}
