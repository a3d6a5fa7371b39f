/*
 * Command handlers read and write portfolio company data on a portal: they list companies,
 * assigned metrics and scenarios, read metric values and KPI snapshots, set single values or
 * batches, and upload KPI workbooks. Most commands follow the same path. Local input (dates,
 * files, batch text) is checked first, then a portal session is created, then one
 * PortfolioMetricUploadClient call is made with the session's config and access token. The result
 * then passes through CliOutput.HandleApiFailure and is either written as a JSON envelope or
 * printed as tab-separated text. Environment.ExitCode is the shared outcome: 1 for bad input or
 * arguments, 2 for warnings or failed batch items. ResolveMetricIdAsync turns an id or a
 * description into a metric id for both metric-values and metric-set.
 */
using System.Globalization;
using QuaveLio.Cli.Http;
using QuaveLio.Cli.Runtime;

namespace QuaveLio.Cli.Commands;

/// <summary>
/// Has no fields, so each handler builds its own session and shares nothing between calls except
/// the process-wide exit code.
/// </summary>
public class PortfolioCommands
{
    public async Task PortfolioList(
        string? portal = null,
        bool json = false,
        CancellationToken ct = default)
    {
        // A null session ends the command; this method sets no exit code itself on that path.
        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session == null)
        {
            return;
        }

        var result = await PortfolioMetricUploadClient.GetPortfolioCompaniesAsync(session.Config, session.AccessToken, ct);
        // A false result stops the command. The label passed here matches the one in the JSON
        // success envelope, so failure and success output name the same command.
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "portfolio-list"))
        {
            return;
        }

        if (json)
        {
            // JSON mode writes only the envelope (response plus status code) and returns before
            // any text is printed.
            CliOutput.WriteJsonSuccess("portfolio-list", session, result.Response, result.StatusCode);
            return;
        }

        // A null response is treated as an empty list, so nothing is printed. Each row holds id,
        // index, name and trading name separated by tabs.
        foreach (var item in result.Response ?? [])
        {
            Console.WriteLine($"{item.Id}\t{item.Index}\t{item.Name}\t{item.TradingName}");
        }
    }

    public async Task PortfolioMetricsList(
        long portfolioCompanyId,
        string? portal = null,
        bool json = false,
        CancellationToken ct = default)
    {
        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session == null)
        {
            return;
        }

        var result = await PortfolioMetricUploadClient.GetAssignedMetricDefinitionsAsync(
            session.Config, session.AccessToken, portfolioCompanyId, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "portfolio-metrics-list"))
        {
            return;
        }

        if (json)
        {
            CliOutput.WriteJsonSuccess("portfolio-metrics-list", session, result.Response, result.StatusCode);
            return;
        }

        // One tab-separated row per assigned metric, with the formula flag and format string
        // labelled so they can be told apart from free text.
        foreach (var metric in result.Response ?? [])
        {
            Console.WriteLine($"{metric.Id}\t{metric.Description}\tformula={metric.IsFormula}\tformat={metric.FormatString}");
        }
    }

    public async Task PortfolioScenariosList(
        long portfolioCompanyId,
        string? portal = null,
        bool json = false,
        CancellationToken ct = default)
    {
        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session == null)
        {
            return;
        }

        var result = await PortfolioMetricUploadClient.GetScenariosAsync(
            session.Config, session.AccessToken, portfolioCompanyId, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "portfolio-scenarios-list"))
        {
            return;
        }

        if (json)
        {
            CliOutput.WriteJsonSuccess("portfolio-scenarios-list", session, result.Response, result.StatusCode);
            return;
        }

        // A null response prints nothing, as in the other list commands.
        foreach (var scenario in result.Response ?? [])
        {
            Console.WriteLine($"{scenario.Id}\t{scenario.Description}");
        }
    }

    public async Task PortfolioMetricValues(
        long portfolioCompanyId,
        int? metricId = null,
        string? metricDescription = null,
        string scenario = "Actual",
        string? fromDate = null,
        string? untilDate = null,
        string? portal = null,
        bool json = false,
        CancellationToken ct = default)
    {
        // Both bounds are optional. Blank or whitespace input leaves a bound null, and null is
        // passed straight to the client.
        DateOnly? from = null;
        DateOnly? until = null;
        if (!string.IsNullOrWhiteSpace(fromDate))
        {
            // The parse uses an exact format and the invariant culture, so the system locale has
            // no effect. For example, "31/03/2024" is rejected.
            if (!DateOnly.TryParseExact(fromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedFrom))
            {
                CliOutput.WriteCommandError(json, "invalid_date", "--from-date must be yyyy-MM-dd.");
                // Exit code 1 is set before any session is created, so a bad date never reaches
                // the portal.
                Environment.ExitCode = 1;
                return;
            }

            from = parsedFrom;
        }

        if (!string.IsNullOrWhiteSpace(untilDate))
        {
            if (!DateOnly.TryParseExact(untilDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedUntil))
            {
                CliOutput.WriteCommandError(json, "invalid_date", "--until-date must be yyyy-MM-dd.");
                Environment.ExitCode = 1;
                return;
            }

            until = parsedUntil;
        }

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session == null)
        {
            return;
        }

        // On null the helper has already reported the error and set the exit code. It may also
        // have made one assigned-metrics request to look up a description.
        var resolved = await ResolveMetricIdAsync(session, portfolioCompanyId, metricId, metricDescription,
            "portfolio-metric-values", json, ct);
        if (resolved == null)
        {
            return;
        }

        // resolved.Value cannot throw here because the null case returned above.
        var result = await PortfolioMetricUploadClient.GetMetricValuesAsync(
            session.Config, session.AccessToken, portfolioCompanyId, resolved.Value, scenario, from, until, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "portfolio-metric-values"))
        {
            return;
        }

        if (json)
        {
            CliOutput.WriteJsonSuccess("portfolio-metric-values", session, result.Response, result.StatusCode);
            return;
        }

        // The response is assumed non-null once HandleApiFailure has passed.
        var response = result.Response!;
        Console.WriteLine($"{response.MetricDescription} (metricId={response.MetricId}, scenario={response.ScenarioDescription})");
        // Dates are printed in the same yyyy-MM-dd form the options accept, so output can be fed
        // back in as input.
        Console.WriteLine($"Range: {response.FromDate:yyyy-MM-dd} to {response.UntilDate:yyyy-MM-dd}");
        Console.WriteLine();
        foreach (var point in response.Values)
        {
            var value = FormatDecimal(point.Value);
            // The currency column is added only when a code is present, so rows without one have
            // two columns instead of three.
            var currency = string.IsNullOrEmpty(point.IsoCurrencyCode) ? "" : $"\t{point.IsoCurrencyCode}";
            Console.WriteLine($"{point.Date:yyyy-MM-dd}\t{value}{currency}");
        }
    }

    public async Task PortfolioKpiSnapshot(
        long portfolioCompanyId,
        string? date = null,
        string? fromDate = null,
        string? untilDate = null,
        string scenario = "Actual",
        string? portal = null,
        bool json = false,
        CancellationToken ct = default)
    {
        // A snapshot takes either one date or a range. The values are parsed the same way as in
        // PortfolioMetricValues.
        DateOnly? snapshotDate = null;
        DateOnly? from = null;
        DateOnly? until = null;
        if (!string.IsNullOrWhiteSpace(date))
        {
            if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
            {
                CliOutput.WriteCommandError(json, "invalid_date", "--date must be yyyy-MM-dd.");
                Environment.ExitCode = 1;
                return;
            }

            snapshotDate = parsedDate;
        }

        if (!string.IsNullOrWhiteSpace(fromDate))
        {
            if (!DateOnly.TryParseExact(fromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedFrom))
            {
                CliOutput.WriteCommandError(json, "invalid_date", "--from-date must be yyyy-MM-dd.");
                Environment.ExitCode = 1;
                return;
            }

            from = parsedFrom;
        }

        if (!string.IsNullOrWhiteSpace(untilDate))
        {
            if (!DateOnly.TryParseExact(untilDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedUntil))
            {
                CliOutput.WriteCommandError(json, "invalid_date", "--until-date must be yyyy-MM-dd.");
                Environment.ExitCode = 1;
                return;
            }

            until = parsedUntil;
        }

        // The conflict check runs after all three parses, so a malformed date is reported before a
        // conflict. For example, --date 2024-03-31 with --until-date 2024-06-30 gives
        // conflicting_args and exit 1. With none of the three given, all three nulls go to the
        // client.
        if (snapshotDate.HasValue && (from.HasValue || until.HasValue))
        {
            CliOutput.WriteCommandError(json, "conflicting_args",
                "--date and --from-date/--until-date are mutually exclusive.");
            Environment.ExitCode = 1;
            return;
        }

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session == null)
        {
            return;
        }

        var result = await PortfolioMetricUploadClient.GetMetricSnapshotAsync(
            session.Config, session.AccessToken, portfolioCompanyId, scenario,
            snapshotDate, from, until, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "portfolio-kpi-snapshot"))
        {
            return;
        }

        if (json)
        {
            CliOutput.WriteJsonSuccess("portfolio-kpi-snapshot", session, result.Response, result.StatusCode);
            return;
        }

        var response = result.Response!;
        // With TradingName "Alpha" and name "Alpha Holdings" the label is "Alpha (Alpha
        // Holdings)". A blank trading name gives "Alpha Holdings" alone.
        var companyLabel = string.IsNullOrWhiteSpace(response.TradingName)
            ? response.PortfolioCompanyName
            : $"{response.TradingName} ({response.PortfolioCompanyName})";
        Console.WriteLine($"{companyLabel} [id={response.PortfolioCompanyId}] | scenario={response.ScenarioDescription} | {response.FromDate:yyyy-MM-dd}..{response.UntilDate:yyyy-MM-dd}");
        Console.WriteLine($"Assigned: {response.AssignedMetricCount}\tWith values: {response.MetricsWithValues}");
        Console.WriteLine();
        // The header has eight columns, and every row below keeps that count.
        Console.WriteLine("id\tdescription\tdate\tvalue\tdisplay\tcurrency\tstate\tformula");
        foreach (var metric in response.Metrics)
        {
            // An assigned metric with no values still gets one row filled with dashes. This keeps
            // it visible and keeps eight columns.
            if (metric.Values.Count == 0)
            {
                Console.WriteLine($"{metric.Id}\t{metric.Description}\t-\t-\t-\t-\t-\t{metric.IsFormula}");
                continue;
            }

            // One row per dated value, so a metric with three values prints three rows that repeat
            // its id and description.
            foreach (var value in metric.Values)
            {
                var formattedValue = FormatDecimal(value.Value);
                // Null optional fields print as "-" so the column positions stay fixed.
                var display = value.ValueDisplay ?? "-";
                var currency = value.IsoCurrencyCode ?? "-";
                var state = value.RunwayState ?? "-";
                Console.WriteLine($"{metric.Id}\t{metric.Description}\t{value.Date:yyyy-MM-dd}\t{formattedValue}\t{display}\t{currency}\t{state}\t{metric.IsFormula}");
            }
        }
    }

    /// <summary>
    /// Delegates to CliFormat so every table in these commands formats numbers the same way.
    /// </summary>
    private static string FormatDecimal(decimal? value) => CliFormat.FormatDecimal(value);

    /// <summary>
    /// Resolves a metric id either directly from <paramref name="metricId"/> or by
    /// looking up <paramref name="metricDescription"/> on <c>assigned-metrics</c>.
    /// Returns <c>null</c> and sets a non-zero <c>ExitCode</c> when neither / both are
    /// provided or the description matches no assigned metric.
    /// </summary>
    private static async Task<int?> ResolveMetricIdAsync(
        PortalSession session,
        long portfolioCompanyId,
        int? metricId,
        string? metricDescription,
        string command,
        bool json,
        CancellationToken ct)
    {
        // Giving both is rejected before any API call is made.
        if (metricId.HasValue && !string.IsNullOrWhiteSpace(metricDescription))
        {
            CliOutput.WriteCommandError(json, "conflicting_args",
                "--metric-id and --metric-description are mutually exclusive.");
            Environment.ExitCode = 1;
            return null;
        }

        // An explicit id is returned without being checked against the assigned list here. Only
        // the later value call sees it.
        if (metricId.HasValue)
        {
            return metricId.Value;
        }

        if (string.IsNullOrWhiteSpace(metricDescription))
        {
            CliOutput.WriteCommandError(json, "metric_required",
                "Provide either --metric-id or --metric-description.");
            Environment.ExitCode = 1;
            return null;
        }

        // A description lookup fetches the whole assigned list. Any failure is reported under the
        // caller's command label.
        var assignedResult = await PortfolioMetricUploadClient.GetAssignedMetricDefinitionsAsync(
            session.Config, session.AccessToken, portfolioCompanyId, ct);
        if (!CliOutput.HandleApiFailure(assignedResult, json, session.Config.PortalBaseUrl, command))
        {
            return null;
        }

        // The match is ordinal, case-insensitive and on the whole text. "revenue" matches
        // "Revenue" but not "Revenue (EUR)". If two metrics share a description, the first one
        // returned wins. A null list gives no match.
        var match = assignedResult.Response?.FirstOrDefault(m =>
            string.Equals(m.Description, metricDescription, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            CliOutput.WriteCommandError(json, "metric_not_found",
                $"No assigned metric matches description '{metricDescription}' for portfolio company {portfolioCompanyId}.");
            Environment.ExitCode = 1;
            return null;
        }

        return match.Id;
    }

    public async Task PortfolioMetricSet(
        long portfolioCompanyId,
        string date,
        int? metricId = null,
        string? metricDescription = null,
        decimal? value = null,
        string? isoCurrencyCode = null,
        string scenario = "Actual",
        bool dryRun = false,
        bool validateOnly = false,
        string? portal = null,
        bool json = false,
        CancellationToken ct = default)
    {
        // The date is required and parsed strictly before any session is created.
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
        {
            CliOutput.WriteCommandError(json, "invalid_date", "--date must be yyyy-MM-dd.");
            Environment.ExitCode = 1;
            return;
        }

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session == null)
        {
            return;
        }

        var resolvedId = await ResolveMetricIdAsync(session, portfolioCompanyId, metricId,
            metricDescription, "portfolio-metric-set", json, ct);
        if (resolvedId == null)
        {
            return;
        }

        // validateOnly behaves exactly like dryRun; either one is sent as the client's dry-run
        // flag.
        var effectiveDryRun = dryRun || validateOnly;
        // value may be null. A null NewValue in the result prints as "(cleared)".
        var result = await PortfolioMetricUploadClient.SetMetricValueAsync(
            session.Config, session.AccessToken, portfolioCompanyId, resolvedId.Value, scenario,
            parsedDate, value, isoCurrencyCode, effectiveDryRun, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "portfolio-metric-set"))
        {
            return;
        }

        if (json)
        {
            CliOutput.WriteJsonSuccess("portfolio-metric-set", session, result.Response, result.StatusCode);
            return;
        }

        var response = result.Response!;
        // Verb choice: a dry run gives "Would set"; otherwise Saved true gives "Set" and Saved
        // false gives "Unchanged".
        var verb = response.DryRun ? "Would set" : (response.Saved ? "Set" : "Unchanged");
        // The pattern match turns a null previous value into "(none)" instead of formatting it.
        var previous = response.PreviousValue is decimal p ? FormatDecimal(p) : "(none)";
        var @new = response.NewValue is decimal n ? FormatDecimal(n) : "(cleared)";
        Console.WriteLine($"{verb} {response.MetricDescription} for portfolio company {response.PortfolioCompanyId}"
            + $" at {response.Date:yyyy-MM-dd} ({response.ScenarioDescription}).");
        Console.WriteLine($"Previous: {previous}");
        Console.WriteLine($"New:      {@new}");
        if (response.DryRun)
        {
            Console.WriteLine("Re-run without --dry-run to commit.");
        }
    }

    public async Task PortfolioMetricSetBatch(
        long portfolioCompanyId,
        string? file = null,
        string scenario = "Actual",
        bool dryRun = false,
        bool validateOnly = false,
        bool failOnWarning = false,
        string? portal = null,
        bool json = false,
        CancellationToken ct = default)
    {
        string content;
        try
        {
            // An empty file option or "-" reads the batch from standard input.
            if (string.IsNullOrEmpty(file) || file == "-")
            {
                // The using declaration disposes the reader, and with it the stdin stream, when
                // this block ends.
                using var reader = new StreamReader(Console.OpenStandardInput());
                content = await reader.ReadToEndAsync(ct);
            }
            else
            {
                // A missing file gets its own file_not_found code here rather than going through
                // the generic catch below.
                if (!File.Exists(file))
                {
                    CliOutput.WriteCommandError(json, "file_not_found", $"Batch file not found: {file}");
                    Environment.ExitCode = 1;
                    return;
                }
                content = await File.ReadAllTextAsync(file, ct);
            }
        }
        catch (Exception ex)
        {
            // Any other exception while reading, such as an access or I/O error, becomes
            // input_read_error with exit 1.
            CliOutput.WriteCommandError(json, "input_read_error", $"Failed to read batch input: {ex.Message}");
            Environment.ExitCode = 1;
            return;
        }

        // The input is parsed before a session is created, so malformed input never reaches the
        // portal. ErrorCode and ErrorMessage are assumed set whenever Success is false.
        var parseResult = BatchInputParser.Parse(content);
        if (!parseResult.Success)
        {
            CliOutput.WriteCommandError(json, parseResult.ErrorCode!, parseResult.ErrorMessage!);
            Environment.ExitCode = 1;
            return;
        }

        var items = parseResult.Items!;
        // A scenario given in the batch input replaces the --scenario option.
        var effectiveScenario = parseResult.ScenarioOverride ?? scenario;
        // The dry-run values are ORed, so the input can turn dry run on but never off. With no
        // --dry-run but DryRunOverride true, the batch still runs as a dry run.
        var effectiveDryRun = dryRun || validateOnly || parseResult.DryRunOverride;

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session == null)
        {
            return;
        }

        var result = await PortfolioMetricUploadClient.SetMetricValuesBatchAsync(
            session.Config, session.AccessToken, portfolioCompanyId,
            effectiveScenario, effectiveDryRun, items, ct);

        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "portfolio-metric-set-batch"))
        {
            return;
        }

        var response = result.Response!;
        // Any failed item counts as a warning. Zero failures means no warnings.
        var hasWarnings = response.FailedCount > 0;

        if (json)
        {
            // With --fail-on-warning and failures, an error envelope (code batch_failed, the full
            // response as details) replaces the success envelope, and the exit code is 2.
            if (failOnWarning && hasWarnings)
            {
                CliJson.Write(new
                {
                    success = false,
                    command = "portfolio-metric-set-batch",
                    portalBaseUrl = session.Config.PortalBaseUrl,
                    statusCode = (int)result.StatusCode,
                    error = new
                    {
                        code = "batch_failed",
                        message = $"{response.FailedCount} item(s) failed validation; batch was not committed.",
                        details = response
                    }
                });
                Environment.ExitCode = 2;
                return;
            }
            CliOutput.WriteJsonSuccess("portfolio-metric-set-batch", session, response, result.StatusCode);
            // Without --fail-on-warning, JSON mode still writes success but sets exit 2 when items
            // failed. Text mode below sets 2 only when the flag is given.
            if (hasWarnings)
            {
                Environment.ExitCode = 2;
            }
            return;
        }

        // Verb choice: a dry run gives "Validated"; a real run with any failure gives "Rolled
        // back"; otherwise "Saved".
        var verb = response.DryRun ? "Validated" : (hasWarnings ? "Rolled back" : "Saved");
        Console.WriteLine($"{verb} batch for portfolio company {response.PortfolioCompanyId} (scenario={response.ScenarioDescription}).");
        Console.WriteLine($"Total: {response.TotalItems}\tSaved: {response.SavedCount}\tFailed: {response.FailedCount}");
        Console.WriteLine();
        Console.WriteLine("metricId\tdescription\tdate\tprevious\tnew\tstatus\terror");
        foreach (var item in response.Items)
        {
            var prev = FormatDecimal(item.PreviousValue);
            var @new = FormatDecimal(item.NewValue);
            // The error column shows "code: message" only when the item has an error code, and "-"
            // otherwise.
            var error = item.ErrorCode is null ? "-" : $"{item.ErrorCode}: {item.ErrorMessage}";
            Console.WriteLine($"{item.MetricId}\t{item.MetricDescription}\t{item.Date:yyyy-MM-dd}\t{prev}\t{@new}\t{item.Status}\t{error}");
        }

        // The commit hint appears only for a dry run with no failures, because committing a batch
        // that has failures would not succeed as it stands.
        if (response.DryRun && !hasWarnings)
        {
            Console.WriteLine();
            Console.WriteLine("Re-run without --dry-run to commit.");
        }

        // In text mode, failures change the exit code only when --fail-on-warning is set.
        if (hasWarnings && failOnWarning)
        {
            Environment.ExitCode = 2;
        }
    }

    public async Task PortfolioKpiUpload(
        string file,
        long portfolioCompanyId,
        string scenario = "Actual",
        string? portal = null,
        bool dryRun = false,
        bool validateOnly = false,
        bool failOnWarning = false,
        bool json = false,
        CancellationToken ct = default)
    {
        // Both upload commands share UploadAsync and differ only in the command label.
        // validateOnly is folded into dry run.
        await UploadAsync("portfolio-kpi-upload", file, portfolioCompanyId, scenario, portal, dryRun || validateOnly, failOnWarning, json, ct);
    }

    public async Task PortfolioMetricUpload(
        string file,
        long portfolioCompanyId,
        string scenario = "Actual",
        string? portal = null,
        bool dryRun = false,
        bool validateOnly = false,
        bool failOnWarning = false,
        bool json = false,
        CancellationToken ct = default)
    {
        await UploadAsync("portfolio-metric-upload", file, portfolioCompanyId, scenario, portal, dryRun || validateOnly, failOnWarning, json, ct);
    }

    private static async Task UploadAsync(
        string command,
        string file,
        long portfolioCompanyId,
        string scenario,
        string? portal,
        bool dryRun,
        bool failOnWarning,
        bool json,
        CancellationToken ct)
    {
        // The workbook is checked locally before a session is created, so bad files never reach
        // the portal.
        var fileInfo = new FileInfo(file);
        if (!ValidateWorkbook(fileInfo, json))
        {
            return;
        }

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session == null)
        {
            return;
        }

        var result = await PortfolioMetricUploadClient.UploadAsync(
            session.Config,
            session.AccessToken,
            portfolioCompanyId,
            scenario,
            fileInfo.FullName,
            dryRun,
            ct);

        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, command))
        {
            return;
        }

        // Unlike the other commands, a null response after a successful call is reported as
        // empty_response with exit 1.
        if (result.Response == null)
        {
            CliOutput.WriteCommandError(json, "empty_response", "Portal returned an empty upload response.");
            Environment.ExitCode = 1;
            return;
        }

        // With --fail-on-warning and any warning, JSON mode writes an error envelope and text mode
        // prints the summary plus a stderr note; both set exit 2. Without the flag, warnings are
        // printed but the exit code is left alone.
        if (failOnWarning && result.Response.Warnings.Count > 0)
        {
            if (json)
            {
                CliJson.Write(new
                {
                    success = false,
                    command,
                    portalBaseUrl = session.Config.PortalBaseUrl,
                    statusCode = (int)result.StatusCode,
                    error = new
                    {
                        code = "warnings_present",
                        message = "Upload completed with warnings.",
                        details = result.Response
                    }
                });
            }
            else
            {
                PrintUploadResponse(result.Response);
                Console.Error.WriteLine("Warnings present; failing because --fail-on-warning was set.");
            }

            Environment.ExitCode = 2;
            return;
        }

        if (json)
        {
            CliOutput.WriteJsonSuccess(command, session, result.Response, result.StatusCode);
            return;
        }

        PrintUploadResponse(result.Response);
    }

    /// <summary>
    /// Checks run in order: exists, non-empty, extension. Each failure writes its own error code,
    /// sets exit 1 and returns false.
    /// </summary>
    private static bool ValidateWorkbook(FileInfo fileInfo, bool json)
    {
        if (!fileInfo.Exists)
        {
            CliOutput.WriteCommandError(json, "file_not_found", $"Workbook not found: {fileInfo.FullName}");
            Environment.ExitCode = 1;
            return false;
        }

        if (fileInfo.Length == 0)
        {
            CliOutput.WriteCommandError(json, "file_empty", $"Workbook is empty: {fileInfo.FullName}");
            Environment.ExitCode = 1;
            return false;
        }

        // The extension is lowered before comparison, so "Book.XLSX" passes and "data.csv" fails.
        // The file contents are not inspected.
        var extension = Path.GetExtension(fileInfo.FullName).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xls"))
        {
            CliOutput.WriteCommandError(json, "invalid_file_type", "Workbook must be an .xlsx or .xls file.");
            Environment.ExitCode = 1;
            return false;
        }

        return true;
    }

    private static void PrintUploadResponse(PortfolioMetricUploadResponse response)
    {
        var verb = response.DryRun ? "Validated" : "Uploaded";
        // A dry run reports WouldSaveMetricsCount; a real upload reports SavedMetricsCount.
        var count = response.DryRun ? response.WouldSaveMetricsCount : response.SavedMetricsCount;
        var nounPhrase = response.DryRun ? "would save" : "saved";
        Console.WriteLine($"{verb} workbook for portfolio company {response.PortfolioCompanyId}; {nounPhrase} {count} metric value(s).");
        Console.WriteLine($"Scenario: {response.ScenarioDescription}");
        // The period line is printed only when both dates are present.
        if (response.FromDate.HasValue && response.UntilDate.HasValue)
        {
            Console.WriteLine($"Period:   {response.FromDate:yyyy-MM-dd} to {response.UntilDate:yyyy-MM-dd}");
        }

        // The skipped line appears only if at least one row or cell was skipped.
        if (response.SkippedRowsCount > 0 || response.SkippedCellsCount > 0)
        {
            Console.WriteLine($"Skipped:  {response.SkippedRowsCount} row(s), {response.SkippedCellsCount} cell(s)");
        }

        if (response.Warnings.Count == 0)
        {
            return;
        }

        Console.WriteLine();
        Console.WriteLine("Warnings:");
        // At most 20 warnings are listed. With 25, twenty lines are printed, then "- ... 5 more".
        foreach (var warning in response.Warnings.Take(20))
        {
            Console.WriteLine($"- {warning}");
        }

        if (response.Warnings.Count > 20)
        {
            Console.WriteLine($"- ... {response.Warnings.Count - 20} more");
        }
    }
}
