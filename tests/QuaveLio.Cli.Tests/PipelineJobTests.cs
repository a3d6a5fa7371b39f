/*
 * Drives the pipeline commands against the shared stub and tests PipelineParameterParser directly.
 * Several tests start their own run and read its id from the start message with JobId, so the
 * listing and cancel checks act on a run no other test touched. Fixed ids such as 2 depend on runs
 * the stub already holds.
 */
using System.Text.Json;
using QuaveLio.Cli.Commands;
using Xunit;

namespace QuaveLio.Cli.Tests;

[Collection("portal")]
public sealed class PipelineJobTests(PortalFixture portal)
{
    [Fact]
    public void PipelineTypesListShowsIdCodeAndDescription()
    {
        Assert.Equal("1\tFABRIC_PIPELINE\tFabric data pipeline\n2\tREPORT_REFRESH\tReport refresh\n", portal.Run("pipeline-types-list").Out);
    }

    [Fact]
    public void PipelineDefinitionsListShowsParameters()
    {
        var result = portal.Run("pipeline-definitions-list");
        Assert.Contains("nightly-load\tNightly portfolio load\tAsOfDate:date (required); BatchSize:int (required, default=500); FullReload:bool (optional, default=false); Source:string (optional)\n", result.Out);
        Assert.Contains("kpi-refresh\tKPI report refresh\tno parameters\n", result.Out);
    }

    [Fact]
    public void PipelineStartAppliesDefaultsAndTypesValues()
    {
        // Parameters come from both --parameters and --parameters-json. The status message lists
        // the JSON value first, then the command-line one, then BatchSize filled from the
        // definition's default, with the date quoted and the bool and int bare.
        var started = portal.Run("pipeline-start", "--pipeline", "PL_Nightly_Load", "--parameters", "AsOfDate=2026-03-31", "--parameters-json", """{ "FullReload": true }""");
        Assert.Equal(0, started.ExitCode);
        Assert.Contains("Started pipeline job ", started.Out);
        Assert.Contains("Status: InProgress", started.Out);

        var status = portal.Run("pipeline-status", "--job-id", JobId(started));
        Assert.Contains("Message:     Parameters: FullReload=true, AsOfDate=\"2026-03-31\", BatchSize=500", status.Out);
    }

    [Fact]
    public void PipelineRunsListPagesTheRuns()
    {
        var id = JobId(portal.Run("pipeline-start", "--pipeline", "kpi-refresh"));
        var first = portal.Run("pipeline-runs-list", "--page-size", "1");
        // The run just started is expected first on page 1, so runs are listed newest first. Page
        // 2 of size 1 then holds the id one lower.
        Assert.StartsWith($"{id}\tKPI report refresh\tInProgress\t", first.Out);
        Assert.Single(first.Out.Trim().Split('\n'));

        using var json = JsonDocument.Parse(portal.Run("pipeline-runs-list", "--page", "2", "--page-size", "1", "--json").Out);
        var page = json.RootElement.GetProperty("response");
        Assert.Equal(2, page.GetProperty("page").GetInt32());
        Assert.Equal(int.Parse(id) - 1, page.GetProperty("data")[0].GetProperty("id").GetInt32());
    }

    [Fact]
    public void PipelineStatusShowsTheRunDetail()
    {
        var result = portal.Run("pipeline-status", "--job-id", "2");
        Assert.Contains("JobId:       2\nName:        KPI report refresh\nStatus:      Failed\nStartTime:   2026-03-02T06:00:00.0000000Z", result.Out);
        Assert.Contains("Error:       Dataset refresh timed out.", result.Out);
    }

    [Fact]
    public void PipelineCancelChangesTheStatusOnce()
    {
        var id = JobId(portal.Run("pipeline-start", "--pipeline", "KPI report refresh"));
        Assert.Equal($"Cancel requested for pipeline job {id}; status=Cancelled\n", portal.Run("pipeline-cancel", "--job-id", id).Out);
        Assert.Contains("Status:      Cancelled", portal.Run("pipeline-status", "--job-id", id).Out);

        // A second cancel on the same run fails with exit code 1 and puts the error code on
        // stderr.
        var again = portal.Run("pipeline-cancel", "--job-id", id);
        Assert.Equal(1, again.ExitCode);
        Assert.Contains("pipeline_run_not_cancellable", again.Err);
    }

    [Fact]
    public void PipelineStartRejectsUnknownAmbiguousMismatchedAndIncompleteRequests()
    {
        string Code(params string[] args)
        {
            // With --json the error comes back as JSON on stdout. The helper checks for exit code
            // 1 and then reads error.code from there.
            var result = portal.Run(["pipeline-start", .. args, "--json"]);
            Assert.Equal(1, result.ExitCode);
            return JsonDocument.Parse(result.Out).RootElement.GetProperty("error").GetProperty("code").GetString()!;
        }

        Assert.Equal("unknown_pipeline", Code("--pipeline", "no-such-pipeline"));
        // This pipeline's description is refused here, while the cancel test starts a run using
        // another pipeline's description.
        Assert.Equal("unknown_pipeline", Code("--pipeline", "Nightly portfolio load"));
        Assert.Equal("pipeline_job_type_mismatch", Code("--pipeline", "kpi-refresh", "--job-type-id", "1"));
        Assert.Equal("unsupported_pipeline_parameters", Code("--pipeline", "nightly-load", "--parameters", "AsOfDate=2026-03-31;Region=eu"));
        Assert.Equal("missing_pipeline_parameters", Code("--pipeline", "nightly-load", "--parameters", "BatchSize=10"));
        Assert.Equal("invalid_pipeline_parameter", Code("--pipeline", "nightly-load", "--parameters", "AsOfDate=2026-03-31;BatchSize=many"));
    }

    [Fact]
    public void LocalBoundsFailBeforeAnySignIn()
    {
        // A new home has never run setup, so these messages must come from argument checks alone.
        var home = Repo.TempDir();
        Assert.Contains("--page must be greater than 0.", portal.Stub.Run(home, "pipeline-runs-list", "--page", "0").Err);
        Assert.Contains("--page-size must be between 1 and 100.", portal.Stub.Run(home, "pipeline-runs-list", "--page-size", "101").Err);
        Assert.Contains("--job-id must be greater than 0.", portal.Stub.Run(home, "pipeline-status", "--job-id", "0").Err);
        Assert.Contains("--job-type-id must be greater than 0.", portal.Stub.Run(home, "pipeline-start", "--pipeline", "x", "--job-type-id", "0").Err);
        var noPair = portal.Stub.Run(home, "pipeline-start", "--pipeline", "x", "--parameters", "AsOfDate");
        Assert.Equal(1, noPair.ExitCode);
        Assert.Contains("--parameters entries must use Name=Value format", noPair.Err);
    }

    [Fact]
    public void ParametersParseTypedAndRejectDuplicatesAndBadJson()
    {
        // Trace: ';' separates entries and empty ones are skipped. A value is split at the first
        // '=', so Url keeps "a=b". Text values become long 10, double 1.5, bool true or null. JSON
        // entries come first in their own order, and the nested object keeps its JSON text.
        Assert.True(PipelineParameterParser.TryParse("N=10;F=1.5;B=True;Z=null;Url=a=b;;", """{ "J": 5, "S": "x", "O": { "k": 1 } }""", out var parsed, out _, out _));
        Assert.Equal<object?>([5L, "x", """{ "k": 1 }""", 10L, 1.5, true, null, "a=b"], parsed.Select(p => p.Value).ToArray());

        // Names clash across both sources regardless of case: "j" from text duplicates "J" from
        // JSON.
        Assert.False(PipelineParameterParser.TryParse("j=1", """{ "J": 5 }""", out _, out var code, out var message));
        Assert.Equal(("duplicate_parameter", "Pipeline parameter 'j' was provided more than once."), (code, message));
        Assert.False(PipelineParameterParser.TryParse(null, "{ nope", out _, out code, out _));
        Assert.Equal("invalid_parameters_json", code);
        // Valid JSON that is not an object is refused with its own message.
        Assert.False(PipelineParameterParser.TryParse(null, "[1]", out _, out code, out message));
        Assert.Equal("--parameters-json must be a JSON object.", message);
    }

    /// <summary>
    /// Takes the text between "Started pipeline job " and the next ':'.
    /// </summary>
    private static string JobId(CliResult started) =>
        started.Out.Split("Started pipeline job ")[1].Split(':')[0];
}
