/*
 * Runs first-time setup as a fixed sequence: check and normalize the portal, sign in, ping the CLI
 * endpoint with the returned config and token, then record the portal as last used and print a
 * profile hint. Sign-in and ping are injected delegates and both writers are passed in, so
 * CreateDefault wires the real login, verifier and console. Any failing step writes to the error
 * writer and returns exit code 1; only a full pass returns 0.
 */
using QuaveLio.Cli.Auth;
using QuaveLio.Cli.Http;

namespace QuaveLio.Cli.Setup;

/// <summary>
/// Guided first-run setup: normalize portal, browser sign-in, verify CLI API access — all in-process.
/// </summary>
internal sealed class SetupWorkflow
{
    private readonly Func<string, CancellationToken, Task<InteractiveLoginResult>> _signInAsync;

    private readonly Func<TenantConfig, string, CancellationToken, Task<PortalPingResult>> _pingAsync;

    private readonly TextWriter _output;

    private readonly TextWriter _error;

    public SetupWorkflow(
        Func<string, CancellationToken, Task<InteractiveLoginResult>> signInAsync,
        Func<TenantConfig, string, CancellationToken, Task<PortalPingResult>> pingAsync,
        TextWriter output,
        TextWriter error)
    {
        _signInAsync = signInAsync;
        _pingAsync = pingAsync;
        _output = output;
        _error = error;
    }

    /// <summary>
    /// Sign-in does not mark the portal last used; setup does that itself once the ping succeeds.
    /// </summary>
    public static SetupWorkflow CreateDefault() => new(
        (address, ct) => LoginFlow.SignInInteractiveAsync(address, ct, markLastUsed: false),
        CliEndpointVerifier.PingAsync,
        Console.Out,
        Console.Error);

    public async Task<int> RunAsync(string? portal, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(portal))
        {
            _error.WriteLine("Setup requires --portal <host>.");
            return 1;
        }

        string normalized;
        // Any exception from normalization is treated as bad input, and only its message is shown,
        // with no prefix.
        try
        {
            normalized = ProfileStore.NormalizeAddress(portal);
        }
        catch (Exception ex)
        {
            _error.WriteLine(ex.Message);
            return 1;
        }

        _output.WriteLine("PELVORA CLI setup");
        _output.WriteLine("Portal: " + normalized);
        _output.WriteLine();

        InteractiveLoginResult login;
        try
        {
            login = await _signInAsync(normalized, ct);
        }
        catch (Exception ex)
        {
            _error.WriteLine("Setup failed during sign-in: " + ex.Message);
            return 1;
        }

        _output.WriteLine();
        // TrimEnd keeps a base URL ending in a slash from printing a doubled slash before the ping
        // path.
        _output.WriteLine($"Verifying CLI API access at {login.Config.PortalBaseUrl.TrimEnd('/')}/{CliEndpointVerifier.PingPath}...");

        PortalPingResult ping;
        try
        {
            ping = await _pingAsync(login.Config, login.AccessToken, ct);
        }
        catch (Exception ex)
        {
            _error.WriteLine("Setup failed while calling /api/cli/ping: " + ex.Message);
            return 1;
        }

        if (!ping.IsSuccess)
        {
            // The status is cast to int so the numeric code prints, followed by the reason phrase
            // and any non-blank trimmed body.
            _error.WriteLine($"Setup failed: /api/cli/ping returned {(int)ping.StatusCode} {ping.ReasonPhrase}.");
            if (!string.IsNullOrWhiteSpace(ping.Body))
            {
                _error.WriteLine(ping.Body.Trim());
            }

            return 1;
        }

        // This comes after the ping check, so a portal that signs in but rejects the CLI API is
        // never remembered as last used.
        ProfileStore.SetLastUsedAddress(login.Address);
        _output.WriteLine("Setup complete.");
        _output.WriteLine(ProfileStore.BuildDefaultProfileHint(login.Address));
        return 0;
    }
}
