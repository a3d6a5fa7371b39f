using Microsoft.Identity.Client;
using QuaveLio.Cli.Auth;

namespace QuaveLio.Cli.Commands;

/// <summary>
/// Sign-in state of the saved portal profiles. Failures print their message and set exit code 1.
/// </summary>
public class AuthCommands
{
    /// <summary>
    /// Signs in again through the browser and makes the portal the default.
    /// </summary>
    public async Task Login(string? portal = null, CancellationToken ct = default)
    {
        try
        {
            await LoginFlow.SignInInteractiveAsync(LoginFlow.ResolveLoginAddress(portal), ct);
        }
        catch (Exception ex) when (ex is InvalidOperationException or MsalException or HttpRequestException)
        {
            Console.Error.WriteLine(ex.Message);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Removes the portal's cached accounts and its profile.
    /// </summary>
    public async Task Logout(string? portal = null)
    {
        try
        {
            var address = ProfileStore.ResolveAddress(portal);
            var config = ProfileStore.TryLoad(address);
            if (config is not null)
            {
                await (await MsalAuthClient.CreateAsync(config, address)).SignOutAsync();
            }

            Console.WriteLine(ProfileStore.Delete(address)
                ? $"Signed out of {address} and removed its profile."
                : $"No saved profile for '{address}'.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or MsalException)
        {
            Console.Error.WriteLine(ex.Message);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Shows the cached profile: portal, API base URL, signed-in account and token cache file.
    /// </summary>
    public async Task Whoami(string? portal = null)
    {
        try
        {
            var address = ProfileStore.ResolveAddress(portal);
            var config = ProfileStore.TryLoad(address)
                ?? throw new InvalidOperationException($"No saved profile for '{address}'. Run `pelvora setup --portal {address}` first.");
            var account = await (await MsalAuthClient.CreateAsync(config, address)).GetSignedInAccountAsync();

            Console.WriteLine($"Portal:       {config.DisplayName} ({address})");
            Console.WriteLine($"API base URL: {config.PortalBaseUrl}");
            Console.WriteLine($"Account:      {account?.Username ?? "(not signed in; run `pelvora login`)"}");
            Console.WriteLine($"Token cache:  {TokenCacheStorage.GetCacheFilePath(address)}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or MsalException)
        {
            Console.Error.WriteLine(ex.Message);
            Environment.ExitCode = 1;
        }
    }
}
