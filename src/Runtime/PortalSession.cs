using Microsoft.Identity.Client;
using QuaveLio.Cli.Auth;

namespace QuaveLio.Cli.Runtime;

/// <summary>
/// A resolved portal profile with a usable access token.
/// </summary>
internal sealed record PortalSession(string Address, TenantConfig Config, string AccessToken);

internal static class PortalSessionFactory
{
    /// <summary>
    /// Resolves the portal (explicit, last used, or the only profile), loads its profile and takes
    /// a token from the cache; when none is cached any more, signs in again through the browser.
    /// Failures are written in the requested format with exit code 1, and null is returned.
    /// </summary>
    public static async Task<PortalSession?> TryCreateAsync(string? portal, bool json, CancellationToken ct)
    {
        try
        {
            var address = ProfileStore.ResolveAddress(portal);
            var config = ProfileStore.TryLoad(address);
            if (config is null)
            {
                CliOutput.WriteCommandError(json, "profile_not_found",
                    $"No saved profile for '{address}'. Run `pelvora setup --portal {address}` first.");
                Environment.ExitCode = 1;
                return null;
            }

            if (ProfileStore.ShouldWriteImplicitProfileHint(portal))
            {
                Console.Error.WriteLine(ProfileStore.BuildUsingProfileMessage(address, config));
            }

            var client = await MsalAuthClient.CreateAsync(config, address);
            var token = await client.AcquireTokenSilentAsync(ct);
            if (token is not null)
            {
                return new PortalSession(address, config, token.AccessToken);
            }

            var login = await LoginFlow.SignInInteractiveAsync(address, ct, markLastUsed: false);
            return new PortalSession(address, login.Config, login.AccessToken);
        }
        catch (Exception ex) when (ex is InvalidOperationException or MsalException or HttpRequestException)
        {
            CliOutput.WriteCommandError(json, "session_unavailable", ex.Message);
            Environment.ExitCode = 1;
            return null;
        }
    }
}
