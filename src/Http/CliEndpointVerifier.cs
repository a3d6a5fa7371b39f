using QuaveLio.Cli.Auth;

namespace QuaveLio.Cli.Http;

/// <summary>
/// Checks that the signed-in user can reach the Portal's CLI API.
/// </summary>
internal static class CliEndpointVerifier
{
    public const string PingPath = CliApiRoutes.Ping;

    public static async Task<PortalPingResult> PingAsync(TenantConfig tenant, string accessToken, CancellationToken ct)
    {
        using var api = new PortalApiClient(tenant, accessToken);
        using var response = await api.GetAsync(PingPath, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        return new PortalPingResult(response.StatusCode, response.ReasonPhrase ?? string.Empty, body);
    }
}
