/*
 * Exercises the portfolio commands end to end against the shared stub and tests BatchInputParser
 * in process. Read-backs go through Values, which lists stored values for one company and metric
 * id, so each write is checked by a later CLI call. Writes use dates no other test reads, and the
 * metric-set test uses company 2, because the fixture's data persists across the collection. Local
 * argument tests use a fresh home that has never signed in.
 */
using System.Text.Json;
using QuaveLio.Cli.Runtime;
using Xunit;

namespace QuaveLio.Cli.Tests;

[Collection("portal")]
public sealed class PortfolioJobTests(PortalFixture portal)
{
    [Fact]
    public void PortfolioListShowsTheCompaniesInTextAndJson()
    {
        Assert.Contains("1\tPC-001\tNorthwind Holdings Ltd\tNorthwind\n", portal.Run("portfolio-list").Out);

        // JSON output wraps the payload in success and response. Here the response is an array,
        // and index 1 is the second company.
        using var json = JsonDocument.Parse(portal.Run("portfolio-list", "--json").Out);
        Assert.True(json.RootElement.GetProperty("success").GetBoolean());
        Assert.Equal("Fabrikam Software GmbH", json.RootElement.GetProperty("response")[1].GetProperty("name").GetString());
    }

    [Fact]
    public void PortfolioMetricsListShowsTheAssignedMetrics()
    {
        var result = portal.Run("portfolio-metrics-list", "--portfolio-company-id", "1");
        Assert.Contains("103\tEBITDA margin\tformula=True\tformat=0.0%", result.Out);
        // Four lines means four metrics assigned to company 1, which matches the snapshot's
        // Assigned count.
        Assert.Equal(4, result.Out.Trim().Split('\n').Length);
    }

    [Fact]
    public void PortfolioScenariosListShowsTheScenarios()
    {
        Assert.Equal("1\tActual\n2\tBudget\n", portal.Run("portfolio-scenarios-list", "--portfolio-company-id", "1").Out);
    }

    [Fact]
    public void PortfolioMetricValuesShowsTheStoredValuesInRange()
    {
        // The description is given in lower case and still resolves to Revenue. The range keeps
        // the first month's value and drops the next one.
        var result = portal.Run("portfolio-metric-values", "--portfolio-company-id", "1", "--metric-description", "revenue",
            "--from-date", "2026-01-01", "--until-date", "2026-01-31");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Revenue (metricId=101, scenario=Actual)\nRange: 2026-01-01 to 2026-01-31\n\n2026-01-31\t1250000\tEUR\n", result.Out);
        Assert.DoesNotContain("2026-02-28", result.Out);
    }

    [Fact]
    public void PortfolioKpiSnapshotShowsEveryAssignedMetric()
    {
        // A single --date gives a one-day range. An assigned metric with no value still gets a row
        // of dashes.
        var result = portal.Run("portfolio-kpi-snapshot", "--portfolio-company-id", "1", "--date", "2026-01-31");
        Assert.Contains("Northwind (Northwind Holdings Ltd) [id=1] | scenario=Actual | 2026-01-31..2026-01-31", result.Out);
        Assert.Contains("Assigned: 4\tWith values: 3", result.Out);
        Assert.Contains("102\tEBITDA\t2026-01-31\t310000\t310,000\tEUR\t-\tFalse", result.Out);
        Assert.Contains("104\tHeadcount\t-\t-\t-\t-\t-\tFalse", result.Out);
    }

    [Fact]
    public void PortfolioMetricSetShowsPreviousAndNewAndADryRunChangesNothing()
    {
        string[] set = ["portfolio-metric-set", "--portfolio-company-id", "2", "--metric-id", "102", "--date", "2026-05-31", "--value", "42.5", "--iso-currency-code", "EUR"];
        // The order matters. The dry run must find no previous value and save nothing, the first
        // real run sets the value, and repeating the same value reports Unchanged.
        var dry = portal.Run([.. set, "--dry-run"]);
        Assert.Contains("Would set EBITDA for portfolio company 2 at 2026-05-31 (Actual).\nPrevious: (none)\nNew:      42.5\nRe-run without --dry-run to commit.", dry.Out);
        Assert.DoesNotContain("2026-05-31", Values(2, "102"));

        Assert.Contains("Set EBITDA", portal.Run(set).Out);
        Assert.Contains("2026-05-31\t42.5\tEUR", Values(2, "102"));
        Assert.Contains("Unchanged EBITDA", portal.Run(set).Out);
    }

    [Fact]
    public void PortfolioMetricSetBatchSavesAllOrNothing()
    {
        var home = Repo.TempDir();
        var file = Path.Combine(home, "batch.json");
        // Object form with an items array and no scenario, so the values go to Actual.
        File.WriteAllText(file, """{ "items": [ { "metricId": 104, "date": "2026-06-30", "value": 120 }, { "metricId": 101, "date": "2026-06-30", "value": 9 } ] }""");
        var saved = portal.Run("portfolio-metric-set-batch", "--portfolio-company-id", "1", "--file", file);
        Assert.Equal(0, saved.ExitCode);
        Assert.Contains("Saved batch for portfolio company 1 (scenario=Actual).\nTotal: 2\tSaved: 2\tFailed: 0", saved.Out);
        Assert.Contains("2026-06-30\t120", Values(1, "104"));

        // Array form passed on stdin instead of --file. Metric 103 is a formula metric
        // (formula=True in the metrics list), so its item fails. --fail-on-warning turns that into
        // exit code 2, and the valid 104 item is rolled back too.
        var failing = """[ { "metricId": 104, "date": "2026-07-31", "value": 130 }, { "metricId": 103, "date": "2026-07-31", "value": 0.3 } ]""";
        var result = portal.Stub.RunWith(portal.Home, failing, new(), "portfolio-metric-set-batch", "--portfolio-company-id", "1", "--fail-on-warning");
        Assert.Equal(2, result.ExitCode);
        Assert.Contains("Rolled back batch", result.Out);
        Assert.Contains("103\tEBITDA margin\t2026-07-31\t-\t0.3\tfailed\tformula_metric: ", result.Out);
        Assert.DoesNotContain("2026-07-31", Values(1, "104"));
    }

    [Fact]
    public void PortfolioKpiUploadReportsCountsSkippedRowsCellsAndWarnings()
    {
        // Trace: row 1 is the header of dates. The Headcount row keeps 140 but skips 'n/a' in
        // column 3, and the unknown metric row is skipped whole. EBITDA keeps both cells, giving 1
        // + 2 = 3 values to save.
        var book = Workbook.Write(Path.Combine(Repo.TempDir(), "kpis.xlsx"),
            ["Metric", "2026-08-31", "2026-09-30"],
            ["Headcount", 140, "n/a"],
            ["Unknown metric", 1, 2],
            ["EBITDA", 500, 600]);
        var result = portal.Run("portfolio-kpi-upload", "--file", book, "--portfolio-company-id", "1", "--dry-run");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Validated workbook for portfolio company 1; would save 3 metric value(s).", result.Out);
        Assert.Contains("Period:   2026-08-31 to 2026-09-30\nSkipped:  1 row(s), 1 cell(s)", result.Out);
        Assert.Contains("- Row 2, column 3: 'n/a' is not a number; cell skipped.", result.Out);
        Assert.Contains("- Row 3: metric 'Unknown metric' is not assigned to this company; row skipped.", result.Out);
        Assert.DoesNotContain("2026-08-31", Values(1, "104"));
    }

    [Fact]
    public void PortfolioMetricUploadSavesTheWorkbookValues()
    {
        // The metric column holds the id as a string, so Workbook writes it as inline text.
        var book = Workbook.Write(Path.Combine(Repo.TempDir(), "metrics.xlsx"), ["Metric", "2026-10-31"], ["101", 777]);
        var result = portal.Run("portfolio-metric-upload", "--file", book, "--portfolio-company-id", "2", "--json");
        using var json = JsonDocument.Parse(result.Out);
        Assert.Equal("portfolio-metric-upload", json.RootElement.GetProperty("command").GetString());
        Assert.Equal(1, json.RootElement.GetProperty("response").GetProperty("savedMetricsCount").GetInt32());
        Assert.Contains("2026-10-31\t777\n", Values(2, "101"));
    }

    [Fact]
    public void LocalArgumentErrorsFailBeforeAnySignIn()
    {
        var home = Repo.TempDir();
        // Month and day must be zero-padded.
        Assert.Contains("--date must be yyyy-MM-dd.", portal.Stub.Run(home, "portfolio-metric-set", "--portfolio-company-id", "1", "--metric-id", "101", "--date", "2026-1-5").Err);
        var conflict = portal.Stub.Run(home, "portfolio-kpi-snapshot", "--portfolio-company-id", "1", "--date", "2026-01-31", "--until-date", "2026-02-28", "--json");
        Assert.Equal(1, conflict.ExitCode);
        Assert.Equal("conflicting_args", JsonDocument.Parse(conflict.Out).RootElement.GetProperty("error").GetProperty("code").GetString());

        var book = Path.Combine(home, "book.xlsx");
        // The file checks run in this order: a missing file, an empty file, then a wrong
        // extension. book.csv is a relative path and resolves against the home working directory.
        Assert.Contains("Workbook not found", portal.Stub.Run(home, "portfolio-kpi-upload", "--file", book, "--portfolio-company-id", "1").Err);
        File.WriteAllText(book, "");
        Assert.Contains("Workbook is empty", portal.Stub.Run(home, "portfolio-kpi-upload", "--file", book, "--portfolio-company-id", "1").Err);
        File.WriteAllText(Path.Combine(home, "book.csv"), "Metric,2026-01-31");
        var csv = portal.Stub.Run(home, "portfolio-metric-upload", "--file", "book.csv", "--portfolio-company-id", "1");
        Assert.Equal(1, csv.ExitCode);
        Assert.Contains("Workbook must be an .xlsx or .xls file.", csv.Err);
    }

    [Fact]
    public void MetricIsNamedByIdOrDescriptionButNotBoth()
    {
        var both = portal.Run("portfolio-metric-values", "--portfolio-company-id", "1", "--metric-id", "101", "--metric-description", "Revenue");
        Assert.Equal(1, both.ExitCode);
        Assert.Contains("--metric-id and --metric-description are mutually exclusive.", both.Err);
        Assert.Contains("Provide either --metric-id or --metric-description.", portal.Run("portfolio-metric-values", "--portfolio-company-id", "1").Err);
        // Headcount is assigned to company 1 but not to company 2, so the lookup fails with exit
        // code 1.
        var unknown = portal.Run("portfolio-metric-set", "--portfolio-company-id", "2", "--metric-description", "Headcount", "--date", "2026-01-31");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("No assigned metric matches description 'Headcount' for portfolio company 2.", unknown.Err);
    }

    [Fact]
    public void BatchInputMustBeItemsWithNumericMetricIdsAndExactDates()
    {
        // Whitespace and an empty items array both count as empty_input. An object without items,
        // a string or bare-number metricId, and an unpadded date each get a message naming the
        // rule.
        Assert.Equal("empty_input", BatchInputParser.Parse("  ").ErrorCode);
        Assert.Equal("empty_input", BatchInputParser.Parse("""{ "items": [] }""").ErrorCode);
        Assert.Equal("Input object must contain an `items` array.", BatchInputParser.Parse("""{ "rows": [] }""").ErrorMessage);
        Assert.Equal("Each item requires a numeric `metricId`.", BatchInputParser.Parse("""[ { "metricId": "101", "date": "2026-01-31" } ]""").ErrorMessage);
        Assert.Equal("Item metricId=101: `date` must be yyyy-MM-dd.", BatchInputParser.Parse("""[ { "metricId": 101, "date": "2026-1-31" } ]""").ErrorMessage);
        Assert.StartsWith("Could not parse batch input: ", BatchInputParser.Parse("[ { ").ErrorMessage);
        Assert.Equal("Each item requires a numeric `metricId`.", BatchInputParser.Parse("[ 101 ]").ErrorMessage);
        // A value of 1e30 is reported as a parse failure, the same way malformed JSON is.
        Assert.StartsWith("Could not parse batch input: ", BatchInputParser.Parse("""[ { "metricId": 101, "date": "2026-01-31", "value": 1e30 } ]""").ErrorMessage);

        // Top-level scenarioDescription and dryRun become overrides. A value given as the string
        // "5" is read as no value at all.
        var parsed = BatchInputParser.Parse("""{ "scenarioDescription": "Budget", "dryRun": true, "items": [ { "metricId": 101, "date": "2026-01-31", "value": "5" } ] }""");
        Assert.True(parsed.Success && parsed.DryRunOverride);
        Assert.Equal("Budget", parsed.ScenarioOverride);
        Assert.Null(parsed.Items[0].Value);
    }

    /// <summary>
    /// Returns the text listing for one company and metric id, used to check writes.
    /// </summary>
    private string Values(long company, string metric) =>
        portal.Run("portfolio-metric-values", "--portfolio-company-id", $"{company}", "--metric-id", metric).Out;
}
