/*
 * Fetches a tenant's CLI sign-in settings from the Portal's discovery endpoint and turns them into
 * a TenantConfig. FetchAsync issues one GET, then either throws InvalidOperationException with a
 * message meant for the user or returns a config whose seven fields all passed Validate. Failures
 * are checked in this order: unreachable host, non-success status (worded by BuildErrorMessage,
 * which reads the Portal's structured error body), unparsable JSON, a null document, then blank
 * fields. The two private records only mirror the success and error payloads.
 */
namespace QuaveLio.Cli.Auth;

using System.Text.Json;
using System.Text.Json.Serialization;
using QuaveLio.Cli.Runtime;

public static class CliConfigClient
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static async Task<TenantConfig> FetchAsync(string portalHost, CancellationToken ct)
    {
        // The scheme is always HTTPS and portalHost is used exactly as given, so it must not carry
        // a scheme of its own. This base URL, without the path, becomes PortalBaseUrl in the
        // result.
        var baseUrl = "https://" + portalHost;
        var url = baseUrl + "/api/cli/config";

        using var http = CliHttpClientFactory.CreateAnonymous();

        HttpResponseMessage response;
        try
        {
            response = await http.GetAsync(url, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(
                $"Could not reach {url}: {ex.Message}. " +
                $"Check that the host is correct and the Portal exposes the CLI discovery endpoint.", ex);
        }

        // The body is read before the status check so that error responses can quote it in the
        // message.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(BuildErrorMessage(url, response, body));
        }

        CliConfigResponse? parsed;
        try
        {
            // An empty body throws JsonException here and is reported as a parse failure, so only
            // a literal JSON null reaches the null check below.
            parsed = JsonSerializer.Deserialize<CliConfigResponse>(body, JsonOpts);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"Could not parse discovery response from {url}: {ex.Message}", ex);
        }

        if (parsed is null)
        {
            throw new InvalidOperationException($"Empty response body from {url}.");
        }

        // Whitespace-only values count as missing, and the names listed are the JSON keys: for
        // example, a blank authority and apiScope give "authority, apiScope".
        var problems = parsed.Validate();
        if (problems.Count > 0)
        {
            throw new InvalidOperationException(
                $"Discovery response from {url} is missing required field(s): {string.Join(", ", problems)}.");
        }

        return new TenantConfig(
            DisplayName: parsed.DisplayName,
            Authority: parsed.Authority,
            Instance: parsed.Instance,
            Domain: parsed.Domain,
            CliClientId: parsed.CliClientId,
            CliPolicyId: parsed.CliPolicyId,
            ApiScope: parsed.ApiScope,
            PortalBaseUrl: baseUrl);
    }

    private static string BuildErrorMessage(string url, HttpResponseMessage response, string body)
    {
        var prefix = $"Discovery endpoint {url} returned {(int)response.StatusCode} {response.ReasonPhrase}";

        // Surface the structured payload ("cli_not_configured" + the missing list)
        // so the user sees exactly which Portal config keys are unset.
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                var err = JsonSerializer.Deserialize<DiscoveryErrorBody>(body, JsonOpts);
                // The tailored message needs all three: a parsed object, the exact error code
                // compared case-sensitively, and a non-empty missing list. Any other JSON shape
                // falls through to the raw-body message.
                if (err is not null
                    && string.Equals(err.Error, "cli_not_configured", StringComparison.Ordinal)
                    && err.Missing is { Count: > 0 } missing)
                {
                    return $"{prefix}. The Portal is missing required configuration: " +
                        $"{string.Join(", ", missing)}. Set these in the Portal's appsettings " +
                        $"(or as environment variables) and restart it.";
                }
            }
            catch (JsonException)
            {
                // Non-JSON or unexpected shape — fall through to the raw-body path.
            }
        }

        // With a body, the message is the prefix, ". Body: " and the trimmed text. With a blank
        // body, it is just the prefix and a full stop.
        return string.IsNullOrWhiteSpace(body)
            ? prefix + "."
            : $"{prefix}. Body: {body.Trim()}";
    }

    private sealed record CliConfigResponse(
        [property: JsonPropertyName("displayName")] string? DisplayName,
        [property: JsonPropertyName("authority")] string? Authority,
        [property: JsonPropertyName("instance")] string? Instance,
        [property: JsonPropertyName("domain")] string? Domain,
        [property: JsonPropertyName("cliClientId")] string? CliClientId,
        [property: JsonPropertyName("cliPolicyId")] string? CliPolicyId,
        [property: JsonPropertyName("apiScope")] string? ApiScope)
    {
        /// <summary>
        /// Keys come back in declaration order, and an empty list means the response is usable.
        /// </summary>
        public IReadOnlyList<string> Validate()
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(DisplayName)) problems.Add("displayName");
            if (string.IsNullOrWhiteSpace(Authority)) problems.Add("authority");
            if (string.IsNullOrWhiteSpace(Instance)) problems.Add("instance");
            if (string.IsNullOrWhiteSpace(Domain)) problems.Add("domain");
            if (string.IsNullOrWhiteSpace(CliClientId)) problems.Add("cliClientId");
            if (string.IsNullOrWhiteSpace(CliPolicyId)) problems.Add("cliPolicyId");
            if (string.IsNullOrWhiteSpace(ApiScope)) problems.Add("apiScope");
            return problems;
        }
    }

    private sealed record DiscoveryErrorBody(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("missing")] IReadOnlyList<string>? Missing);
}
