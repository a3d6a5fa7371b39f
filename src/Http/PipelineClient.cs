/*
 * Static helpers that call the portal's CLI pipeline endpoints to list job types and definitions,
 * start runs, page through runs, fetch one run and cancel a run. Each call opens its own
 * PortalApiClient, sends a single GET or POST, and passes the response to ReadResponseAsync.
 * ReadResponseAsync keeps the raw body, status and reason phrase. It deserializes the typed value
 * only on success and tries to parse an error envelope from every non-blank body. The request and
 * response classes below define the JSON shapes these calls send and receive.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using QuaveLio.Cli.Auth;

namespace QuaveLio.Cli.Http;

internal sealed record AuditEmailLogRequest(
    int Skip,
    int Take,
    string? StartDate,
    string? EndDate,
    string? Recipient,
    string? Subject,
    string? Status,
    string? OperationId,
    bool IncludeHtml);

internal sealed record AuditEventLogRequest(
    int Skip,
    int Take,
    string? StartDate,
    string? EndDate,
    string? EntityTypes,
    string? EntityId,
    string? RecordName,
    string? Context);

internal sealed record PortalPingResult(
    HttpStatusCode StatusCode,
    string ReasonPhrase,
    string Body)
{
    /// <summary>
    /// Status codes 200 to 299 inclusive count as success, so 204 gives true and 304 gives false.
    /// </summary>
    public bool IsSuccess => (int)StatusCode is >= 200 and <= 299;
}

internal static class PipelineClient
{
    /// <summary>
    /// Shared by request serialization and response parsing. Case-insensitive matching lets
    /// camelCase JSON fill PascalCase properties, and with no naming policy set, outgoing requests
    /// use the declared property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static Task<PortalApiResult<List<PipelineJobTypeResponse>>> GetJobTypesAsync(
        TenantConfig tenant,
        string accessToken,
        CancellationToken ct)
    {
        return GetAsync<List<PipelineJobTypeResponse>>(tenant, accessToken, "api/cli/pipelines/job-types", ct);
    }

    public static Task<PortalApiResult<List<PipelineDefinitionResponse>>> GetDefinitionsAsync(
        TenantConfig tenant,
        string accessToken,
        CancellationToken ct)
    {
        return GetAsync<List<PipelineDefinitionResponse>>(tenant, accessToken, "api/cli/pipelines/definitions", ct);
    }

    public static async Task<PortalApiResult<PipelineRunResponse>> StartAsync(
        TenantConfig tenant,
        string accessToken,
        PipelineStartRequest request,
        CancellationToken ct)
    {
        // The client, the content and the response are disposed only when the method returns,
        // which is after ReadResponseAsync has consumed the body.
        using var api = new PortalApiClient(tenant, accessToken);
        using var content = JsonContent.Create(request, options: JsonOptions);
        using var response = await api.PostAsync("api/cli/pipelines/runs", content, ct);
        return await ReadResponseAsync<PipelineRunResponse>(response, ct);
    }

    public static Task<PortalApiResult<PipelineRunPageResponse>> GetRunsAsync(
        TenantConfig tenant,
        string accessToken,
        int page,
        int pageSize,
        CancellationToken ct)
    {
        // Both numbers are formatted with the invariant culture, so page 2 with pageSize 50 always
        // becomes the strings "2" and "50" whatever the user's locale.
        var path = PortalQueryString.BuildPath(
            "api/cli/pipelines/runs",
            ("page", page.ToString(CultureInfo.InvariantCulture)),
            ("pageSize", pageSize.ToString(CultureInfo.InvariantCulture)));
        return GetAsync<PipelineRunPageResponse>(tenant, accessToken, path, ct);
    }

    public static Task<PortalApiResult<PipelineRunResponse>> GetRunAsync(
        TenantConfig tenant,
        string accessToken,
        int jobId,
        CancellationToken ct)
    {
        return GetAsync<PipelineRunResponse>(
            tenant,
            accessToken,
            $"api/cli/pipelines/runs/{jobId.ToString(CultureInfo.InvariantCulture)}",
            ct);
    }

    public static async Task<PortalApiResult<PipelineRunResponse>> CancelAsync(
        TenantConfig tenant,
        string accessToken,
        int jobId,
        CancellationToken ct)
    {
        using var api = new PortalApiClient(tenant, accessToken);
        // The cancel endpoint takes no payload, so an empty string body is posted and the route
        // alone identifies the run.
        using var content = new StringContent(string.Empty);
        using var response = await api.PostAsync(
            $"api/cli/pipelines/runs/{jobId.ToString(CultureInfo.InvariantCulture)}/cancel",
            content,
            ct);
        return await ReadResponseAsync<PipelineRunResponse>(response, ct);
    }

    /// <summary>
    /// Shared by every GET call in this class, and internal so other portal callers can reuse the
    /// same read-and-wrap step.
    /// </summary>
    internal static async Task<PortalApiResult<T>> GetAsync<T>(
        TenantConfig tenant,
        string accessToken,
        string relativePath,
        CancellationToken ct)
    {
        using var api = new PortalApiClient(tenant, accessToken);
        using var response = await api.GetAsync(relativePath, ct);
        return await ReadResponseAsync<T>(response, ct);
    }

    internal static async Task<PortalApiResult<T>> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // The body is read before any status check so that failed responses keep their text for
        // diagnostics.
        var body = await response.Content.ReadAsStringAsync(ct);
        T? value = default;
        // A blank success body, as with a 204, leaves the value at default instead of being passed
        // to the deserializer.
        if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body))
        {
            value = JsonSerializer.Deserialize<T>(body, JsonOptions);
        }

        return new PortalApiResult<T>(
            response.StatusCode,
            response.ReasonPhrase ?? string.Empty,
            body,
            response.IsSuccessStatusCode,
            value,
            DeserializeError(body));
    }

    /// <summary>
    /// Returns null for a blank body or one that is not valid JSON, such as an HTML error page, so
    /// building a result never throws here.
    /// </summary>
    private static CliApiError? DeserializeError(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<CliApiErrorEnvelope>(body, JsonOptions)?.Error;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

internal sealed class PipelineStartRequest
{
    public int FabricJobTypeId { get; set; }
    public string FabricPipelineTitle { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a start request with no parameters sends an empty array instead
    /// of null.
    /// </summary>
    public List<PipelineParameterRequest> Parameters { get; set; } = [];
}

internal sealed class PipelineParameterRequest
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Typed as object so one parameter can carry a string, number or boolean, each serialized by
    /// its runtime type.
    /// </summary>
    public object? Value { get; set; }
}

internal sealed class PipelineJobTypeResponse
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

internal sealed class PipelineDefinitionResponse
{
    public int JobTypeId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PipelineTitle { get; set; } = string.Empty;
    public List<PipelineParameterDefinitionResponse> Parameters { get; set; } = [];
}

internal sealed class PipelineParameterDefinitionResponse
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to "string" when the definition JSON omits the type.
    /// </summary>
    public string Type { get; set; } = "string";
    public string DefaultValue { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Required { get; set; }
    public List<string> AllowedValues { get; set; } = [];
}

/// <summary>
/// One page of runs together with the paging counters the server reported, which callers can use to
/// request further pages through GetRunsAsync.
/// </summary>
internal sealed class PipelineRunPageResponse
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int PagesCount { get; set; }
    public int TotalItemsCount { get; set; }
    public List<PipelineRunResponse> Data { get; set; } = [];
}
