using System.Net;
using System.Net.Http.Headers;
using QuaveLio.Cli.Auth;
using QuaveLio.Cli.Runtime;

namespace QuaveLio.Cli.Http;

/// <summary>
/// HTTP client for the Portal's CLI API: relative routes (CliApiRoutes) resolve under
/// PortalBaseUrl, and every request carries the bearer token.
/// </summary>
internal sealed class PortalApiClient : IDisposable
{
    private readonly HttpClient _http;

    public PortalApiClient(TenantConfig tenant, string accessToken)
    {
        _http = CliHttpClientFactory.CreateAnonymous();
        _http.BaseAddress = new Uri(tenant.PortalBaseUrl.TrimEnd('/') + "/");
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public Task<HttpResponseMessage> GetAsync(string path, CancellationToken ct) => _http.GetAsync(path, ct);

    public Task<HttpResponseMessage> PostAsync(string path, HttpContent content, CancellationToken ct) =>
        _http.PostAsync(path, content, ct);

    public void Dispose() => _http.Dispose();
}

internal sealed record PortalApiResult<T>(
    HttpStatusCode StatusCode,
    string ReasonPhrase,
    string Body,
    bool IsSuccess,
    T? Response,
    CliApiError? Error);

/// <summary>
/// The Portal's error body: <c>{ "error": { "code", "message" } }</c>.
/// </summary>
internal sealed class CliApiErrorEnvelope
{
    public CliApiError? Error { get; set; }
}

internal sealed class CliApiError
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}

internal static class PortalQueryString
{
    /// <summary>
    /// Appends the parameters that have a value, escaped, e.g. "runs?page=1&amp;pageSize=10".
    /// </summary>
    public static string BuildPath(string path, params (string Name, string? Value)[] parameters)
    {
        var pairs = parameters
            .Where(p => p.Value is not null)
            .Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value!))
            .ToList();
        return pairs.Count == 0 ? path : path + "?" + string.Join("&", pairs);
    }
}
