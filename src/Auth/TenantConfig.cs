/*
 * Groups eight string settings for one tenant into an immutable record compared by value.
 */
namespace QuaveLio.Cli.Auth;

public sealed record TenantConfig(
    string DisplayName,
    string Authority,
    string Instance,
    string Domain,
    string CliClientId,
    string CliPolicyId,
    string ApiScope,
    string PortalBaseUrl);
