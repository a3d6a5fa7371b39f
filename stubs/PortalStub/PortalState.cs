// Stand-in for the Portal's CLI API: portfolio companies, their metric values and data pipeline
// runs, held in memory and seeded from stub-data.json. Writes change that state and reads return it.
//
// Workbook upload layout (first worksheet of an .xlsx or .xls):
//   row 1:  A1 a label (ignored); B1, C1, ... the period dates (date cells or yyyy-MM-dd text);
//           a header cell that is not a date skips its column, with a warning.
//   row 2+: column A the metric, by description or id; then its values for those dates.
//           A metric that is unknown, not assigned or a formula skips the row; a cell that is not
//           a number skips the cell; both with a warning. Empty rows and cells are ignored.
using System.Globalization;
using System.Text.Json;
using ExcelDataReader;

namespace PortalStub;

internal sealed class PortalState
{
    private static readonly string[] Finished = ["Succeeded", "Failed", "Cancelled"];
    private readonly StubData _data;
    private readonly object _lock = new();

    public PortalState(string dataFile)
    {
        _data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web)!;
        // .xls workbooks use legacy code pages, which .NET serves only once this provider is registered.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    public static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/cli");
        const string company = "portfolio-companies/{companyId:long}";

        api.MapGet("portfolio-companies", () => Locked(() => Results.Json(_data.Companies.Select(c => new { c.Id, c.Index, c.Name, c.TradingName }))));
        api.MapGet(company + "/metrics", (long companyId) => WithCompany(companyId, c => Results.Json(Assigned(c))));
        api.MapGet(company + "/scenarios", (long companyId) => WithCompany(companyId, _ => Results.Json(_data.Scenarios)));
        api.MapGet(company + "/metrics/{metricId:int}/values", (long companyId, int metricId, string? scenario, DateOnly? fromDate, DateOnly? untilDate) =>
            WithCompany(companyId, c =>
            {
                var metric = Assigned(c).FirstOrDefault(m => m.Id == metricId);
                if (metric is null) return Error(404, "metric_not_assigned", $"Metric {metricId} is not assigned to portfolio company {companyId}.");
                if (FindScenario(scenario) is not { } s) return UnknownScenario(scenario);
                var (from, until) = Range(c, s, fromDate, untilDate);
                return Results.Json(new
                {
                    MetricId = metric.Id, MetricDescription = metric.Description, ScenarioDescription = s.Description,
                    FromDate = from, UntilDate = until, Values = Points(c, metric, s, from, until),
                });
            }));
        api.MapGet(company + "/metrics/values", (long companyId, string? scenario, DateOnly? date, DateOnly? fromDate, DateOnly? untilDate) =>
            WithCompany(companyId, c =>
            {
                if (FindScenario(scenario) is not { } s) return UnknownScenario(scenario);
                var (from, until) = date is { } d ? (d, d) : Range(c, s, fromDate, untilDate);
                var metrics = Assigned(c).Select(m => new { m.Id, m.Description, m.IsFormula, Values = Points(c, m, s, from, until) }).ToList();
                return Results.Json(new
                {
                    PortfolioCompanyId = c.Id, PortfolioCompanyName = c.Name, c.TradingName, ScenarioDescription = s.Description,
                    FromDate = from, UntilDate = until, AssignedMetricCount = metrics.Count,
                    MetricsWithValues = metrics.Count(m => m.Values.Count > 0), Metrics = metrics,
                });
            }));
        api.MapPost(company + "/metrics/{metricId:int}/values", (long companyId, int metricId, SetRequest request) =>
            WithCompany(companyId, c =>
            {
                if (FindScenario(request.ScenarioDescription) is not { } s) return UnknownScenario(request.ScenarioDescription);
                var item = new BatchItem(metricId, request.Date, request.Value, request.IsoCurrencyCode);
                var result = Check(c, s, item);
                if (result.ErrorCode is not null) return Error(400, result.ErrorCode, result.ErrorMessage!);
                var changed = result.PreviousValue != item.Value || Find(c, item.MetricId, s, item.Date)?.IsoCurrencyCode != item.IsoCurrencyCode;
                if (!request.DryRun && changed) Store(c, s, item);
                return Results.Json(new
                {
                    PortfolioCompanyId = c.Id, MetricId = metricId, result.MetricDescription, ScenarioDescription = s.Description,
                    request.Date, result.PreviousValue, NewValue = item.Value, Saved = !request.DryRun && changed, request.DryRun,
                });
            }));
        api.MapPost(company + "/metrics/values/batch", (long companyId, BatchRequest request) =>
            WithCompany(companyId, c =>
            {
                if (FindScenario(request.ScenarioDescription) is not { } s) return UnknownScenario(request.ScenarioDescription);
                var results = request.Items.Select(i => (Item: i, Result: Check(c, s, i))).ToList();
                var failed = results.Count(r => r.Result.ErrorCode is not null);
                var commit = !request.DryRun && failed == 0;
                if (commit) results.ForEach(r => Store(c, s, r.Item));
                return Results.Json(new
                {
                    PortfolioCompanyId = c.Id, ScenarioDescription = s.Description, request.DryRun, TotalItems = results.Count,
                    SavedCount = commit ? results.Count : 0, FailedCount = failed,
                    Items = results.Select(r => r.Result with
                    {
                        Status = r.Result.ErrorCode is not null ? "failed" : commit ? "saved" : request.DryRun ? "valid" : "not_committed",
                    }),
                });
            }));
        api.MapPost(company + "/metrics/upload", async (long companyId, HttpRequest http) =>
        {
            var form = await http.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null || file.Length == 0) return Error(400, "file_required", "A workbook file is required.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            return WithCompany(companyId, c => Upload(c, form["scenarioDescription"], form["dryRun"] == "true", buffer));
        }).DisableAntiforgery();

        api.MapGet("pipelines/job-types", () => Locked(() => Results.Json(_data.JobTypes)));
        api.MapGet("pipelines/definitions", () => Locked(() => Results.Json(_data.Definitions)));
        api.MapPost("pipelines/runs", (StartRequest request) => Locked(() => StartRun(request)));
        api.MapGet("pipelines/runs", (int? page, int? pageSize) => Locked(() =>
        {
            int p = page ?? 1, size = pageSize ?? 10;
            if (p < 1 || size is < 1 or > 100) return Error(400, "invalid_paging", "page must be at least 1 and pageSize between 1 and 100.");
            var runs = _data.Runs.OrderByDescending(r => r.Id).ToList();
            return Results.Json(new
            {
                Page = p, PageSize = size, PagesCount = (runs.Count + size - 1) / size, TotalItemsCount = runs.Count,
                Data = runs.Skip((p - 1) * size).Take(size),
            });
        }));
        api.MapGet("pipelines/runs/{jobId:int}", (int jobId) => WithRun(jobId, run => Results.Json(run)));
        api.MapPost("pipelines/runs/{jobId:int}/cancel", (int jobId) => WithRun(jobId, run =>
        {
            if (Finished.Contains(run.StatusText)) return Error(409, "pipeline_run_not_cancellable", $"Pipeline job {jobId} has already {run.StatusText.ToLowerInvariant()}.");
            run.StatusText = "Cancelled";
            run.EndTime = DateTime.UtcNow;
            run.Duration = (run.EndTime - run.StartTime)?.ToString(@"hh\:mm\:ss");
            return Results.Json(run);
        }));
    }

    private IResult Locked(Func<IResult> action)
    {
        lock (_lock) return action();
    }

    private IResult WithCompany(long companyId, Func<Company, IResult> action) => Locked(() =>
        _data.Companies.FirstOrDefault(c => c.Id == companyId) is { } c
            ? action(c)
            : Error(404, "portfolio_company_not_found", $"Portfolio company {companyId} was not found."));

    private IResult WithRun(int jobId, Func<Run, IResult> action) => Locked(() =>
        _data.Runs.FirstOrDefault(r => r.Id == jobId) is { } run
            ? action(run)
            : Error(404, "pipeline_run_not_found", $"Pipeline job {jobId} was not found."));

    private List<Metric> Assigned(Company c) => _data.Metrics.Where(m => c.MetricIds.Contains(m.Id)).ToList();

    private Scenario? FindScenario(string? name) =>
        _data.Scenarios.FirstOrDefault(s => string.Equals(s.Description, name ?? "Actual", StringComparison.OrdinalIgnoreCase));

    private static IResult UnknownScenario(string? name) => Error(400, "unknown_scenario", $"Unknown scenario '{name}'.");

    private StoredValue? Find(Company c, int metricId, Scenario s, DateOnly date) =>
        _data.Values.FirstOrDefault(v => v.CompanyId == c.Id && v.MetricId == metricId && v.Scenario == s.Description && v.Date == date);

    /// <summary>Without dates, the range covers every stored value of the company and scenario.</summary>
    private (DateOnly From, DateOnly Until) Range(Company c, Scenario s, DateOnly? from, DateOnly? until)
    {
        var dates = _data.Values.Where(v => v.CompanyId == c.Id && v.Scenario == s.Description).Select(v => v.Date).DefaultIfEmpty(DateOnly.FromDateTime(DateTime.UtcNow)).ToList();
        return (from ?? dates.Min(), until ?? dates.Max());
    }

    private List<object> Points(Company c, Metric m, Scenario s, DateOnly from, DateOnly until) =>
        _data.Values.Where(v => v.CompanyId == c.Id && v.MetricId == m.Id && v.Scenario == s.Description && v.Date >= from && v.Date <= until)
            .OrderBy(v => v.Date)
            .Select(v => (object)new
            {
                v.Date, v.Value, v.IsoCurrencyCode,
                ValueDisplay = v.Value?.ToString(m.FormatString ?? "0.##", CultureInfo.InvariantCulture),
            })
            .ToList();

    private ItemResult Check(Company c, Scenario s, BatchItem item)
    {
        var metric = _data.Metrics.FirstOrDefault(m => m.Id == item.MetricId);
        var result = new ItemResult(item.MetricId, metric?.Description, item.Date, Find(c, item.MetricId, s, item.Date)?.Value, item.Value, "", null, null);
        if (metric is null || !c.MetricIds.Contains(metric.Id))
            return result with { ErrorCode = "metric_not_assigned", ErrorMessage = $"Metric {item.MetricId} is not assigned to portfolio company {c.Id}." };
        if (metric.IsFormula)
            return result with { ErrorCode = "formula_metric", ErrorMessage = $"Metric '{metric.Description}' is calculated and cannot be written." };
        if (item.IsoCurrencyCode is { } iso && (iso.Length != 3 || !iso.All(char.IsAsciiLetterUpper)))
            return result with { ErrorCode = "invalid_currency", ErrorMessage = $"'{iso}' is not an ISO 4217 currency code." };
        return result;
    }

    /// <summary>A null value clears the stored one.</summary>
    private void Store(Company c, Scenario s, BatchItem item)
    {
        _data.Values.RemoveAll(v => v.CompanyId == c.Id && v.MetricId == item.MetricId && v.Scenario == s.Description && v.Date == item.Date);
        if (item.Value is not null)
            _data.Values.Add(new StoredValue(c.Id, item.MetricId, s.Description, item.Date, item.Value, item.IsoCurrencyCode));
    }

    private IResult Upload(Company c, string? scenario, bool dryRun, Stream workbook)
    {
        if (FindScenario(scenario) is not { } s) return UnknownScenario(scenario);
        var rows = new List<object?[]>();
        try
        {
            using var reader = ExcelReaderFactory.CreateReader(workbook);
            while (reader.Read())
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray());
        }
        catch (Exception ex)
        {
            return Error(400, "invalid_workbook", "The workbook could not be read: " + ex.Message);
        }

        if (rows.Count < 2) return Error(400, "empty_workbook", "The workbook has no metric rows under its header row.");
        var warnings = new List<string>();
        var dates = new Dictionary<int, DateOnly>();
        for (var col = 1; col < rows[0].Length; col++)
        {
            if (AsDate(rows[0][col]) is { } d) dates[col] = d;
            else if (rows[0][col] is not null) warnings.Add($"Column {col + 1}: header '{rows[0][col]}' is not a date; column skipped.");
        }

        var items = new List<BatchItem>();
        int skippedRows = 0, skippedCells = 0;
        foreach (var (row, index) in rows.Skip(1).Select((r, i) => (r, i + 2)))
        {
            if (row.All(v => v is null || v.ToString()!.Trim() == "")) continue;
            var name = row[0]?.ToString()?.Trim();
            var metric = Assigned(c).FirstOrDefault(m => string.Equals(m.Description, name, StringComparison.OrdinalIgnoreCase) || m.Id.ToString(CultureInfo.InvariantCulture) == name);
            if (metric is null || metric.IsFormula)
            {
                skippedRows++;
                warnings.Add($"Row {index}: metric '{name}' is {(metric is null ? "not assigned to this company" : "a formula")}; row skipped.");
                continue;
            }

            foreach (var (col, date) in dates.Where(d => d.Key < row.Length && row[d.Key] is not null))
            {
                if (row[col] is double number) items.Add(new BatchItem(metric.Id, date, (decimal)number, null));
                else
                {
                    skippedCells++;
                    warnings.Add($"Row {index}, column {col + 1}: '{row[col]}' is not a number; cell skipped.");
                }
            }
        }

        if (!dryRun) items.ForEach(i => Store(c, s, i));
        return Results.Json(new
        {
            PortfolioCompanyId = c.Id, ScenarioDescription = s.Description, DryRun = dryRun,
            FromDate = dates.Count > 0 ? dates.Values.Min() : (DateOnly?)null, UntilDate = dates.Count > 0 ? dates.Values.Max() : (DateOnly?)null,
            WouldSaveMetricsCount = items.Count, SavedMetricsCount = dryRun ? 0 : items.Count,
            SkippedRowsCount = skippedRows, SkippedCellsCount = skippedCells, Warnings = warnings,
        });
    }

    private static DateOnly? AsDate(object? cell) => cell switch
    {
        DateTime d => DateOnly.FromDateTime(d),
        string text when DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d,
        _ => null,
    };

    private IResult StartRun(StartRequest request)
    {
        var definition = _data.Definitions.FirstOrDefault(d => string.Equals(d.PipelineTitle, request.FabricPipelineTitle, StringComparison.OrdinalIgnoreCase));
        if (definition is null) return Error(404, "unknown_pipeline", $"No pipeline titled '{request.FabricPipelineTitle}'.");
        if (definition.JobTypeId != request.FabricJobTypeId)
            return Error(400, "pipeline_job_type_mismatch", $"Pipeline '{definition.Code}' has job type id {definition.JobTypeId}.");

        var given = request.Parameters.ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var name in given.Keys.Where(n => !definition.Parameters.Any(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))))
            return Error(400, "unsupported_pipeline_parameters", $"Pipeline '{definition.Code}' does not expose parameter '{name}'.");
        foreach (var parameter in definition.Parameters)
        {
            if (!given.TryGetValue(parameter.Name, out var value))
            {
                if (parameter.Required) return Error(400, "missing_pipeline_parameters", $"Parameter '{parameter.Name}' is required.");
                continue;
            }

            var typed = parameter.Type switch
            {
                "int" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
                "bool" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "date" => value.ValueKind == JsonValueKind.String && DateOnly.TryParseExact(value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
                _ => value.ValueKind == JsonValueKind.String,
            };
            if (!typed || (parameter.AllowedValues.Count > 0 && !parameter.AllowedValues.Contains(value.ToString())))
                return Error(400, "invalid_pipeline_parameter", $"Parameter '{parameter.Name}' must be a {parameter.Type}{(parameter.AllowedValues.Count > 0 ? " in " + string.Join("/", parameter.AllowedValues) : "")}, got {value.GetRawText()}.");
        }

        var run = new Run
        {
            Id = _data.Runs.Select(r => r.Id).DefaultIfEmpty(0).Max() + 1,
            Description = definition.Description,
            StatusText = "InProgress",
            StartTime = DateTime.UtcNow,
            FabricPipelineId = definition.FabricPipelineId,
            FabricRunId = Guid.NewGuid().ToString(),
            ReturnMessage = "Parameters: " + string.Join(", ", request.Parameters.Select(p => $"{p.Name}={p.Value.GetRawText()}")),
        };
        _data.Runs.Add(run);
        return Results.Json(run, statusCode: StatusCodes.Status201Created);
    }
}

internal sealed record StubData(List<Company> Companies, List<Metric> Metrics, List<Scenario> Scenarios, List<StoredValue> Values,
    List<JobType> JobTypes, List<Definition> Definitions, List<Run> Runs);
internal sealed record Company(long Id, string Index, string Name, string? TradingName, List<int> MetricIds);
internal sealed record Metric(int Id, string Description, bool IsFormula, string? FormatString);
internal sealed record Scenario(int Id, string Description);
internal sealed record StoredValue(long CompanyId, int MetricId, string Scenario, DateOnly Date, decimal? Value, string? IsoCurrencyCode);
internal sealed record JobType(int Id, string Code, string Description);
internal sealed record Definition(int JobTypeId, string Code, string Description, string PipelineTitle, string FabricPipelineId, List<ParameterDefinition> Parameters);
internal sealed record ParameterDefinition(string Name, string Type, string DefaultValue, string Description, bool Required, List<string> AllowedValues);
internal sealed record SetRequest(string? ScenarioDescription, DateOnly Date, decimal? Value, string? IsoCurrencyCode, bool DryRun);
internal sealed record BatchItem(int MetricId, DateOnly Date, decimal? Value, string? IsoCurrencyCode);
internal sealed record BatchRequest(string? ScenarioDescription, bool DryRun, List<BatchItem> Items);
internal sealed record ItemResult(int MetricId, string? MetricDescription, DateOnly Date, decimal? PreviousValue, decimal? NewValue, string Status, string? ErrorCode, string? ErrorMessage);
internal sealed record StartRequest(int FabricJobTypeId, string FabricPipelineTitle, List<StartParameter> Parameters);
internal sealed record StartParameter(string Name, JsonElement Value);

internal sealed class Run
{
    public int Id { get; set; }
    public string Description { get; set; } = "";
    public string StatusText { get; set; } = "";
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string? Duration { get; set; }
    public string? FabricPipelineId { get; set; }
    public string? FabricRunId { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ReturnMessage { get; set; }
}
