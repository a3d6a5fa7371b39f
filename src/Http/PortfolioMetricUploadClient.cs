/*
 * Reads and writes portfolio companies' metric values over the Portal's portfolio routes. Each
 * method fills the company id, and the metric id where one is given, into a CliApiRoutes template
 * through Route. Dates become yyyy-MM-dd query parameters through FormatDate and
 * PortalQueryString, which leaves out the null ones. Reads go to PipelineClient.GetAsync. Writes
 * go through the private PostAsync, which sends the content with a new PortalApiClient, disposes
 * that content and hands the response to PipelineClient.ReadResponseAsync. The classes after the
 * client are the request item and response shapes that these calls exchange as JSON.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using QuaveLio.Cli.Auth;

namespace QuaveLio.Cli.Http;

/// <summary>
/// Reads and writes portfolio companies' metric values over CliApiRoutes' portfolio routes.
/// </summary>
internal static class PortfolioMetricUploadClient
{
    /// <summary>
    /// Needs no company id, so the route constant is used as it stands.
    /// </summary>
    public static Task<PortalApiResult<List<PortfolioCompanyResponse>>> GetPortfolioCompaniesAsync(
        TenantConfig tenant, string accessToken, CancellationToken ct)
    {
        return PipelineClient.GetAsync<List<PortfolioCompanyResponse>>(tenant, accessToken, CliApiRoutes.PortfolioCompanies, ct);
    }

    public static Task<PortalApiResult<List<PortfolioMetricDefinitionResponse>>> GetAssignedMetricDefinitionsAsync(
        TenantConfig tenant, string accessToken, long portfolioCompanyId, CancellationToken ct)
    {
        // Route puts the company id into the template; the template's {metricId} placeholder, if
        // it has one, is not touched here.
        return PipelineClient.GetAsync<List<PortfolioMetricDefinitionResponse>>(
            tenant, accessToken, Route(CliApiRoutes.PortfolioCompanyMetrics, portfolioCompanyId), ct);
    }

    public static Task<PortalApiResult<List<PortfolioScenarioResponse>>> GetScenariosAsync(
        TenantConfig tenant, string accessToken, long portfolioCompanyId, CancellationToken ct)
    {
        return PipelineClient.GetAsync<List<PortfolioScenarioResponse>>(
            tenant, accessToken, Route(CliApiRoutes.PortfolioCompanyScenarios, portfolioCompanyId), ct);
    }

    public static Task<PortalApiResult<PortfolioMetricValuesResponse>> GetMetricValuesAsync(
        TenantConfig tenant, string accessToken, long portfolioCompanyId, int metricId, string scenario,
        DateOnly? fromDate, DateOnly? untilDate, CancellationToken ct)
    {
        // A query parameter is sent only when its value is not null, and names and values are
        // escaped. Example: company 42, metric 7, scenario "Base Case", fromDate 2024-01-31 and no
        // untilDate give the filled template followed by
        // "?scenario=Base%20Case&fromDate=2024-01-31".
        var path = PortalQueryString.BuildPath(
            Route(CliApiRoutes.PortfolioMetricValues, portfolioCompanyId, metricId),
            ("scenario", scenario),
            ("fromDate", FormatDate(fromDate)),
            ("untilDate", FormatDate(untilDate)));
        return PipelineClient.GetAsync<PortfolioMetricValuesResponse>(tenant, accessToken, path, ct);
    }

    public static Task<PortalApiResult<PortfolioMetricSnapshotResponse>> GetMetricSnapshotAsync(
        TenantConfig tenant, string accessToken, long portfolioCompanyId, string scenario,
        DateOnly? date, DateOnly? fromDate, DateOnly? untilDate, CancellationToken ct)
    {
        // Each of date, fromDate and untilDate is sent only when it is given. Any combination of
        // them goes out unchanged, so the Portal decides how a single date and a range interact.
        var path = PortalQueryString.BuildPath(
            Route(CliApiRoutes.PortfolioMetricSnapshot, portfolioCompanyId),
            ("scenario", scenario),
            ("date", FormatDate(date)),
            ("fromDate", FormatDate(fromDate)),
            ("untilDate", FormatDate(untilDate)));
        return PipelineClient.GetAsync<PortfolioMetricSnapshotResponse>(tenant, accessToken, path, ct);
    }

    public static Task<PortalApiResult<PortfolioMetricSetResponse>> SetMetricValueAsync(
        TenantConfig tenant, string accessToken, long portfolioCompanyId, int metricId, string scenario,
        DateOnly date, decimal? value, string? isoCurrencyCode, bool dryRun, CancellationToken ct)
    {
        // The anonymous object's property names become the JSON field names, and the scenario
        // travels as scenarioDescription. A null value or currency is written as JSON null rather
        // than left out.
        var request = new { scenarioDescription = scenario, date, value, isoCurrencyCode, dryRun };
        return PostAsync<PortfolioMetricSetResponse>(
            tenant, accessToken, Route(CliApiRoutes.PortfolioMetricValues, portfolioCompanyId, metricId),
            JsonContent.Create(request), ct);
    }

    public static Task<PortalApiResult<PortfolioMetricBatchResponse>> SetMetricValuesBatchAsync(
        TenantConfig tenant, string accessToken, long portfolioCompanyId, string scenario, bool dryRun,
        List<PortfolioMetricValueBatchItemModel> items, CancellationToken ct)
    {
        // Every item serializes with its MetricId, Date, Value and IsoCurrencyCode; the scenario
        // and dryRun flag apply to the whole batch.
        var request = new { scenarioDescription = scenario, dryRun, items };
        return PostAsync<PortfolioMetricBatchResponse>(
            tenant, accessToken, Route(CliApiRoutes.PortfolioMetricValuesBatch, portfolioCompanyId),
            JsonContent.Create(request), ct);
    }

    /// <summary>
    /// Sends the workbook as multipart form data (file, scenarioDescription, dryRun).
    /// </summary>
    public static async Task<PortalApiResult<PortfolioMetricUploadResponse>> UploadAsync(
        TenantConfig tenant, string accessToken, long portfolioCompanyId, string scenario, string filePath,
        bool dryRun, CancellationToken ct)
    {
        // The file is opened before any request is sent, so a missing or unreadable path throws
        // here instead of returning a PortalApiResult. The stream belongs to the StreamContent and
        // is closed when PostAsync disposes the form that contains it.
        var file = new StreamContent(File.OpenRead(filePath));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The part names "file", "scenarioDescription" and "dryRun" are the form fields the upload
        // route reads. dryRun is sent as the lowercase text "true" or "false".
        var form = new MultipartFormDataContent
        {
            { file, "file", Path.GetFileName(filePath) },
            { new StringContent(scenario), "scenarioDescription" },
            { new StringContent(dryRun ? "true" : "false"), "dryRun" },
        };
        return await PostAsync<PortfolioMetricUploadResponse>(
            tenant, accessToken, Route(CliApiRoutes.PortfolioMetricUpload, portfolioCompanyId), form, ct);
    }

    /// <summary>
    /// Ids are written with the invariant culture, so a large id never gains group separators. With
    /// template ".../{portfolioCompanyId}/metrics/{metricId}/values", company 42 and metric 7 give
    /// ".../42/metrics/7/values". Without a metric id, {metricId} is left in the path.
    /// </summary>
    private static string Route(string template, long portfolioCompanyId, int? metricId = null)
    {
        var route = template.Replace("{portfolioCompanyId}", portfolioCompanyId.ToString(CultureInfo.InvariantCulture));
        return metricId is int id ? route.Replace("{metricId}", id.ToString(CultureInfo.InvariantCulture)) : route;
    }

    /// <summary>
    /// A null date stays null, so BuildPath drops that parameter. The fixed format and invariant
    /// culture give "2024-03-31" whatever the machine's culture is.
    /// </summary>
    private static string? FormatDate(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static async Task<PortalApiResult<T>> PostAsync<T>(
        TenantConfig tenant, string accessToken, string path, HttpContent content, CancellationToken ct)
    {
        // The client and the content live until the response has been read, because
        // ReadResponseAsync is awaited inside both using scopes. Disposing the content also
        // disposes a multipart form's parts and the file stream.
        using var api = new PortalApiClient(tenant, accessToken);
        using (content)
        {
            using var response = await api.PostAsync(path, content, ct);
            return await PipelineClient.ReadResponseAsync<T>(response, ct);
        }
    }
}

/// <summary>
/// One row of a batch write; a null Value or IsoCurrencyCode is sent as JSON null.
/// </summary>
internal sealed class PortfolioMetricValueBatchItemModel
{
    public int MetricId { get; set; }
    public DateOnly Date { get; set; }
    public decimal? Value { get; set; }
    public string? IsoCurrencyCode { get; set; }
}

internal sealed class PortfolioCompanyResponse
{
    public long Id { get; set; }
    public string? Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? TradingName { get; set; }
}

internal sealed class PortfolioMetricDefinitionResponse
{
    public int Id { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool IsFormula { get; set; }
    public string? FormatString { get; set; }
}

internal sealed class PortfolioScenarioResponse
{
    public int Id { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// The series of one metric for one scenario, with the date range that was applied to it.
/// </summary>
internal sealed class PortfolioMetricValuesResponse
{
    public int MetricId { get; set; }
    public string MetricDescription { get; set; } = string.Empty;
    public string ScenarioDescription { get; set; } = string.Empty;
    public DateOnly FromDate { get; set; }
    public DateOnly UntilDate { get; set; }
    public List<PortfolioMetricValuePoint> Values { get; set; } = [];
}

/// <summary>
/// ValueDisplay and RunwayState are text the Portal supplies alongside the numeric Value.
/// </summary>
internal sealed class PortfolioMetricValuePoint
{
    public DateOnly Date { get; set; }
    public decimal? Value { get; set; }
    public string? ValueDisplay { get; set; }
    public string? IsoCurrencyCode { get; set; }
    public string? RunwayState { get; set; }
}

/// <summary>
/// AssignedMetricCount and MetricsWithValues are read from the response as the Portal sends them;
/// they are not counted from Metrics here.
/// </summary>
internal sealed class PortfolioMetricSnapshotResponse
{
    public long PortfolioCompanyId { get; set; }
    public string PortfolioCompanyName { get; set; } = string.Empty;
    public string? TradingName { get; set; }
    public string ScenarioDescription { get; set; } = string.Empty;
    public DateOnly FromDate { get; set; }
    public DateOnly UntilDate { get; set; }
    public int AssignedMetricCount { get; set; }
    public int MetricsWithValues { get; set; }
    public List<PortfolioMetricSnapshotMetric> Metrics { get; set; } = [];
}

internal sealed class PortfolioMetricSnapshotMetric
{
    public int Id { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool IsFormula { get; set; }
    public List<PortfolioMetricValuePoint> Values { get; set; } = [];
}

/// <summary>
/// PreviousValue and NewValue let a dry run show the change that a real call would make.
/// </summary>
internal sealed class PortfolioMetricSetResponse
{
    public long PortfolioCompanyId { get; set; }
    public string MetricDescription { get; set; } = string.Empty;
    public string ScenarioDescription { get; set; } = string.Empty;
    public DateOnly Date { get; set; }
    public decimal? PreviousValue { get; set; }
    public decimal? NewValue { get; set; }
    public bool Saved { get; set; }
    public bool DryRun { get; set; }
}

/// <summary>
/// Items holds one result per submitted item, each with its own Status and error fields.
/// </summary>
internal sealed class PortfolioMetricBatchResponse
{
    public long PortfolioCompanyId { get; set; }
    public string ScenarioDescription { get; set; } = string.Empty;
    public bool DryRun { get; set; }
    public int TotalItems { get; set; }
    public int SavedCount { get; set; }
    public int FailedCount { get; set; }
    public List<PortfolioMetricBatchItemResult> Items { get; set; } = [];
}

internal sealed class PortfolioMetricBatchItemResult
{
    public int MetricId { get; set; }
    public string? MetricDescription { get; set; }
    public DateOnly Date { get; set; }
    public decimal? PreviousValue { get; set; }
    public decimal? NewValue { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// WouldSaveMetricsCount, SavedMetricsCount and the skipped counts come from the Portal's reading
/// of the workbook; Warnings is empty when nothing is reported.
/// </summary>
internal sealed class PortfolioMetricUploadResponse
{
    public long PortfolioCompanyId { get; set; }
    public string ScenarioDescription { get; set; } = string.Empty;
    public bool DryRun { get; set; }
    public DateOnly? FromDate { get; set; }
    public DateOnly? UntilDate { get; set; }
    public int WouldSaveMetricsCount { get; set; }
    public int SavedMetricsCount { get; set; }
    public int SkippedRowsCount { get; set; }
    public int SkippedCellsCount { get; set; }
    public List<string> Warnings { get; set; } = [];
}
