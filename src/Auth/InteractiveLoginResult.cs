/*
 * Holds an interactive login's outcome: the address, the tenant config, the access token and when
 * it expires.
 */
namespace QuaveLio.Cli.Auth;

internal sealed record InteractiveLoginResult(
    string Address,
    TenantConfig Config,
    string AccessToken,
    DateTimeOffset ExpiresOn);
