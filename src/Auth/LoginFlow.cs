/*
 * Resolves which Portal to sign in to and runs the interactive sign-in against it.
 * ResolveLoginAddress picks an explicit --portal value or the stored default.
 * SignInInteractiveAsync then fetches and saves the Portal's config, signs in through
 * MsalAuthClient, optionally records the address as last used, and prints who signed in using
 * claims read from the access token.
 */
namespace QuaveLio.Cli.Auth;

using System.IdentityModel.Tokens.Jwt;
using Microsoft.Identity.Client;

/// <summary>
/// Shared interactive sign-in path used by auth login, account switch, first-run login, and
/// expired-session re-authentication.
/// </summary>
internal static class LoginFlow
{
    public static string ResolveLoginAddress(string? portal)
    {
        if (!string.IsNullOrWhiteSpace(portal))
        {
            return ProfileStore.NormalizeAddress(portal);
        }

        // Without --portal, the stored default is used. Its failure is reworded only when no
        // profiles exist at all; otherwise the original exception propagates.
        try
        {
            return ProfileStore.ResolveAddress(null);
        }
        catch (InvalidOperationException) when (ProfileStore.ListAddresses().Count == 0)
        {
            throw new InvalidOperationException("First sign-in requires --portal <host>.");
        }
    }

    public static async Task<InteractiveLoginResult> SignInInteractiveAsync(
        string address,
        CancellationToken ct,
        bool markLastUsed = true)
    {
        Console.WriteLine($"Discovering Portal config from https://{address}/api/cli/config...");

        var cfg = await CliConfigClient.FetchAsync(address, ct);
        // The profile is saved before the browser step, so a cancelled or failed sign-in still
        // leaves the fetched config stored.
        ProfileStore.Save(address, cfg);

        var client = await MsalAuthClient.CreateAsync(cfg, address);
        Console.WriteLine($"Signing in to {cfg.DisplayName} ({address})...");
        Console.WriteLine("A browser window should open. Complete the sign-in there.");

        var result = await client.AcquireTokenInteractiveAsync(ct);
        // Callers passing false get neither the last-used update nor the default-profile hint.
        if (markLastUsed)
        {
            ProfileStore.SetLastUsedAddress(address);
        }

        WriteSignedInMessage(result);

        if (markLastUsed)
        {
            Console.WriteLine(ProfileStore.BuildDefaultProfileHint(address));
        }

        return new InteractiveLoginResult(address, cfg, result.AccessToken, result.ExpiresOn);
    }

    private static void WriteSignedInMessage(AuthenticationResult result)
    {
        var handler = new JwtSecurityTokenHandler();
        // ReadJwtToken only parses the token and does not validate it; the claims are used here
        // only to build the greeting.
        var jwt = handler.ReadJwtToken(result.AccessToken);

        var given = jwt.Claims.FirstOrDefault(c => c.Type == "given_name")?.Value;
        var family = jwt.Claims.FirstOrDefault(c => c.Type == "family_name")?.Value;
        var email = jwt.Claims.FirstOrDefault(c => c.Type == "emails")?.Value
                    ?? jwt.Claims.FirstOrDefault(c => c.Type == "email")?.Value;

        var fullName = string.Join(" ", new[] { given, family }.Where(v => !string.IsNullOrWhiteSpace(v)));

        // The greeting prefers "name (email)", then either one alone, then the account username.
        // For example, a given name with no family name and no email prints just the given name.
        var display = (string.IsNullOrWhiteSpace(fullName), string.IsNullOrWhiteSpace(email)) switch
        {
            (false, false) => $"{fullName} ({email})",
            (false, true) => fullName,
            (true, false) => email!,
            _ => result.Account?.Username ?? "authenticated user",
        };

        Console.WriteLine($"Signed in as {display}.");
        Console.WriteLine($"Token cached. Expires at {result.ExpiresOn.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}.");
    }
}
