/*
 * Implements the command-line handlers for pipeline job types, pipeline definitions, and pipeline
 * runs: listing them, starting a run, showing a run's status, and cancelling a run. Every public
 * command first checks its local arguments, then opens a portal session and stops quietly if none
 * is returned. It then makes one or more PipelineClient calls, passes each result through
 * CliOutput.HandleApiFailure, and finally writes either a JSON success envelope or tab-separated
 * text. Input errors found here go through CliOutput.WriteCommandError, set Environment.ExitCode
 * to 1, and return instead of throwing. PipelineStart has the longest path:
 * PipelineParameterParser merges the raw parameter arguments, the server's definitions pick the
 * canonical pipeline, and declared defaults are filled in before the start request is sent.
 */
using System.Globalization;
using System.Text.Json;
using QuaveLio.Cli.Http;
using QuaveLio.Cli.Runtime;

namespace QuaveLio.Cli.Commands;

public class PipelineCommands
{
    /// <summary>
    /// Used as the default page size for PipelineRunsList.
    /// </summary>
    private const int DefaultPageSize = 10;
    /// <summary>
    /// Upper bound checked by ValidatePaging and quoted in its error message.
    /// </summary>
    private const int MaxPageSize = 100;

    public async Task PipelineTypesList(string? portal = null, bool json = false, CancellationToken ct = default)
    {
        // A null session ends the command here; this method prints nothing further.
        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session is null) return;

        var result = await PipelineClient.GetJobTypesAsync(session.Config, session.AccessToken, ct);
        // Output continues only when HandleApiFailure returns true; otherwise the command just
        // returns.
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "pipeline-types-list"))
            return;

        if (json)
        {
            CliOutput.WriteJsonSuccess("pipeline-types-list", session, result.Response, result.StatusCode);
            return;
        }

        // A null response prints no rows instead of throwing.
        foreach (var item in result.Response ?? new())
            Console.WriteLine($"{item.Id}\t{item.Code}\t{item.Description}");
    }

    public async Task PipelineDefinitionsList(string? portal = null, bool json = false, CancellationToken ct = default)
    {
        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session is null) return;

        var result = await PipelineClient.GetDefinitionsAsync(session.Config, session.AccessToken, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "pipeline-definitions-list"))
            return;

        if (json)
        {
            CliOutput.WriteJsonSuccess("pipeline-definitions-list", session, result.Response, result.StatusCode);
            return;
        }

        foreach (var item in result.Response ?? new())
        {
            // Each definition's parameters are joined with "; ", for example "Run:string
            // (required); Days:int (optional, default=7)".
            var parameters = item.Parameters.Count == 0
                ? "no parameters"
                : string.Join("; ", item.Parameters.Select(FormatParameterDefinition));

            Console.WriteLine($"{item.Code}\t{item.Description}\t{parameters}");
        }
    }

    public async Task PipelineStart(
        string? pipeline = null,
        string? pipelineTitle = null,
        int? jobTypeId = null,
        string? parameters = null,
        string? parametersJson = null,
        string? portal = null,
        bool json = false,
        CancellationToken ct = default)
    {
        // --pipeline wins over --pipeline-title, and a blank or whitespace-only value counts as
        // absent, so "  " for --pipeline falls through to the title.
        var requestedPipeline = Normalize(pipeline) ?? Normalize(pipelineTitle);
        // Argument checks and parameter parsing run before a session is created, so malformed
        // input fails without any network call.
        if (!ValidateStart(requestedPipeline, jobTypeId, json)) return;
        if (!PipelineParameterParser.TryParse(parameters, parametersJson, out var parsedParameters, out var errorCode, out var errorMessage))
        {
            CliOutput.WriteCommandError(json, errorCode, errorMessage);
            Environment.ExitCode = 1;
            return;
        }

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session is null) return;

        var definitionsResult = await PipelineClient.GetDefinitionsAsync(session.Config, session.AccessToken, ct);
        if (!CliOutput.HandleApiFailure(definitionsResult, json, session.Config.PortalBaseUrl, "pipeline-start"))
            return;

        // The null-forgiving operator is sound because ValidateStart has already rejected a null
        // or blank name.
        if (!TryResolveDefinition(requestedPipeline!, definitionsResult.Response ?? new(), json, out var definition))
            return;

        // An explicit --job-type-id is only a cross-check and must equal the resolved definition's
        // job type.
        if (jobTypeId.HasValue && jobTypeId.Value != definition.JobTypeId)
        {
            CliOutput.WriteCommandError(
                json,
                "pipeline_job_type_mismatch",
                $"Pipeline '{definition.Code}' has job type id {definition.JobTypeId}; omit --job-type-id unless you need legacy compatibility.");
            Environment.ExitCode = 1;
            return;
        }

        // From here on, the job type and title always come from the resolved definition. The user
        // may type a code or a description, yet the request carries the canonical PipelineTitle,
        // and jobTypeId.Value below cannot be null.
        jobTypeId = definition.JobTypeId;
        requestedPipeline = definition.PipelineTitle;
        // This call adds default-valued parameters to parsedParameters in place, so it must run
        // before the request is built.
        if (!TryApplyParameterDefinition(definition, parsedParameters, json))
            return;

        var request = new PipelineStartRequest
        {
            FabricPipelineTitle = requestedPipeline,
            FabricJobTypeId = jobTypeId.Value,
            Parameters = parsedParameters
        };

        var result = await PipelineClient.StartAsync(session.Config, session.AccessToken, request, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "pipeline-start"))
            return;

        if (json)
        {
            CliOutput.WriteJsonSuccess("pipeline-start", session, result.Response, result.StatusCode);
            return;
        }

        // After a successful start the response is assumed to be present.
        PrintStarted(result.Response!);
    }

    public async Task PipelineRunsList(
        string? portal = null,
        bool json = false,
        int page = 1,
        int pageSize = DefaultPageSize,
        CancellationToken ct = default)
    {
        // Paging is validated before the session so that out-of-range values fail locally.
        if (!ValidatePaging(page, pageSize, json)) return;

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session is null) return;

        var result = await PipelineClient.GetRunsAsync(session.Config, session.AccessToken, page, pageSize, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "pipeline-runs-list"))
            return;

        if (json)
        {
            CliOutput.WriteJsonSuccess("pipeline-runs-list", session, result.Response, result.StatusCode);
            return;
        }

        // Runs arrive inside the paged response's Data list, and each one is printed as a single
        // tab-separated row.
        foreach (var item in result.Response?.Data ?? new())
            PrintRunRow(item);
    }

    public async Task PipelineStatus(int jobId, string? portal = null, bool json = false, CancellationToken ct = default)
    {
        // Status and cancel share the same positive job id check.
        if (!ValidateJobId(jobId, json)) return;

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session is null) return;

        var result = await PipelineClient.GetRunAsync(session.Config, session.AccessToken, jobId, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "pipeline-status"))
            return;

        if (json)
        {
            CliOutput.WriteJsonSuccess("pipeline-status", session, result.Response, result.StatusCode);
            return;
        }

        PrintRunDetail(result.Response!);
    }

    public async Task PipelineCancel(int jobId, string? portal = null, bool json = false, CancellationToken ct = default)
    {
        if (!ValidateJobId(jobId, json)) return;

        var session = await PortalSessionFactory.TryCreateAsync(portal, json, ct);
        if (session is null) return;

        var result = await PipelineClient.CancelAsync(session.Config, session.AccessToken, jobId, ct);
        if (!CliOutput.HandleApiFailure(result, json, session.Config.PortalBaseUrl, "pipeline-cancel"))
            return;

        if (json)
        {
            CliOutput.WriteJsonSuccess("pipeline-cancel", session, result.Response, result.StatusCode);
            return;
        }

        Console.WriteLine($"Cancel requested for pipeline job {result.Response!.Id}; status={result.Response.StatusText}");
    }

    /// <summary>
    /// The pipeline name is required, while the job type id is optional but must be positive when
    /// given.
    /// </summary>
    private static bool ValidateStart(string? pipeline, int? jobTypeId, bool json)
    {
        if (string.IsNullOrWhiteSpace(pipeline))
        {
            CliOutput.WriteCommandError(json, "invalid_pipeline", "--pipeline is required. Use `pelvora pipeline-definitions-list --json` to discover names and parameters.");
            Environment.ExitCode = 1;
            return false;
        }

        if (jobTypeId.HasValue && jobTypeId.Value <= 0)
        {
            CliOutput.WriteCommandError(json, "invalid_job_type_id", "--job-type-id must be greater than 0.");
            Environment.ExitCode = 1;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matches the name case-insensitively against Code, PipelineTitle or Description and requires
    /// exactly one definition to match. A single definition matching on several fields still counts
    /// once. If "daily" is one definition's code and another's description, there are two matches
    /// and the result is unknown_pipeline, the same as no match.
    /// </summary>
    private static bool TryResolveDefinition(
        string pipeline,
        List<PipelineDefinitionResponse> definitions,
        bool json,
        out PipelineDefinitionResponse definition)
    {
        var matches = definitions.Where(item =>
            string.Equals(item.Code, pipeline, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.PipelineTitle, pipeline, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Description, pipeline, StringComparison.OrdinalIgnoreCase)).ToList();

        // When no unique match exists the out value is null, and callers read it only after a true
        // return.
        definition = matches.Count switch
        {
            1 => matches[0],
            _ => null!
        };

        if (definition is not null) return true;

        CliOutput.WriteCommandError(
            json,
            "unknown_pipeline",
            $"Unknown pipeline '{pipeline}'. Run `pelvora pipeline-definitions-list --json` to see available pipeline names.");
        Environment.ExitCode = 1;
        return false;
    }

    /// <summary>
    /// Checks the supplied parameters against the definition. It rejects names the definition does
    /// not declare, appends defaults for omitted parameters, and reports required parameters that
    /// have no default.
    /// </summary>
    private static bool TryApplyParameterDefinition(
        PipelineDefinitionResponse definition,
        List<PipelineParameterRequest> parameters,
        bool json)
    {
        // ToDictionary cannot hit a duplicate key here, because PipelineParameterParser already
        // rejects names that differ only by case.
        var provided = parameters.ToDictionary(parameter => parameter.Name, StringComparer.OrdinalIgnoreCase);
        var expectedNames = definition.Parameters
            .Select(parameter => parameter.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Unknown names are deduplicated and sorted so the error message is stable whatever the
        // input order.
        var unexpected = parameters
            .Where(parameter => !expectedNames.Contains(parameter.Name))
            .Select(parameter => parameter.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (unexpected.Count > 0)
        {
            CliOutput.WriteCommandError(
                json,
                "unsupported_pipeline_parameters",
                $"Pipeline '{definition.Code}' does not expose parameter(s): {string.Join(", ", unexpected)}." +
                " Run `pelvora pipeline-definitions-list --json` for configurable parameters.");
            Environment.ExitCode = 1;
            return false;
        }

        var missingRequired = new List<string>();
        // Omitted parameters are appended to the caller's list, so they reach the start request.
        // For example, a default of "7" becomes the long 7 via ConvertTextValue.
        foreach (var expected in definition.Parameters)
        {
            if (provided.ContainsKey(expected.Name))
                continue;

            // A whitespace-only default is treated as no default.
            if (!string.IsNullOrWhiteSpace(expected.DefaultValue))
            {
                var value = PipelineParameterParser.ConvertTextValue(expected.DefaultValue);
                parameters.Add(new PipelineParameterRequest { Name = expected.Name, Value = value });
                // Recording the added parameter means that if the definition lists the same name
                // twice, the later entry is skipped.
                provided[expected.Name] = parameters[^1];
                continue;
            }

            // Missing required parameters are reported as "Name:Type" so the user sees the
            // expected type.
            if (expected.Required)
                missingRequired.Add($"{expected.Name}:{expected.Type}");
        }

        if (missingRequired.Count == 0)
            return true;

        CliOutput.WriteCommandError(
            json,
            "missing_pipeline_parameters",
            $"Pipeline '{definition.Code}' requires parameter(s): {string.Join(", ", missingRequired)}." +
            " Run `pelvora pipeline-definitions-list --json` for details.");
        Environment.ExitCode = 1;
        return false;
    }

    /// <summary>
    /// The page must be at least 1 and the page size between 1 and MaxPageSize, so 0 and 101 are
    /// both rejected.
    /// </summary>
    private static bool ValidatePaging(int page, int pageSize, bool json)
    {
        if (page <= 0)
        {
            CliOutput.WriteCommandError(json, "invalid_page", "--page must be greater than 0.");
            Environment.ExitCode = 1;
            return false;
        }

        if (pageSize <= 0 || pageSize > MaxPageSize)
        {
            CliOutput.WriteCommandError(json, "invalid_page_size", $"--page-size must be between 1 and {MaxPageSize}.");
            Environment.ExitCode = 1;
            return false;
        }

        return true;
    }

    private static bool ValidateJobId(int jobId, bool json)
    {
        if (jobId <= 0)
        {
            CliOutput.WriteCommandError(json, "invalid_job_id", "--job-id must be greater than 0.");
            Environment.ExitCode = 1;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The pipeline and run identifier lines are printed only when those values are non-blank.
    /// </summary>
    private static void PrintStarted(PipelineRunResponse run)
    {
        Console.WriteLine($"Started pipeline job {run.Id}: {run.Description}");
        Console.WriteLine($"Status: {run.StatusText}");
        if (!string.IsNullOrWhiteSpace(run.FabricPipelineId))
            Console.WriteLine($"PipelineId: {run.FabricPipelineId}");
        if (!string.IsNullOrWhiteSpace(run.FabricRunId))
            Console.WriteLine($"RunId: {run.FabricRunId}");
    }

    /// <summary>
    /// Uses fixed-width labels. Error and return messages are collapsed onto one line and shown
    /// only when non-blank.
    /// </summary>
    private static void PrintRunDetail(PipelineRunResponse run)
    {
        Console.WriteLine($"JobId:       {run.Id}");
        Console.WriteLine($"Name:        {run.Description}");
        Console.WriteLine($"Status:      {run.StatusText}");
        Console.WriteLine($"StartTime:   {FormatDate(run.StartTime)}");
        Console.WriteLine($"EndTime:     {FormatDate(run.EndTime)}");
        Console.WriteLine($"Duration:    {run.Duration}");
        Console.WriteLine($"PipelineId:  {run.FabricPipelineId}");
        Console.WriteLine($"RunId:       {run.FabricRunId}");

        if (!string.IsNullOrWhiteSpace(run.ErrorMessage))
            Console.WriteLine($"Error:       {Compact(run.ErrorMessage)}");

        if (!string.IsNullOrWhiteSpace(run.ReturnMessage))
            Console.WriteLine($"Message:     {Compact(run.ReturnMessage)}");
    }

    /// <summary>
    /// Prints seven tab-separated columns. Missing dates become empty strings, so the column count
    /// stays fixed.
    /// </summary>
    private static void PrintRunRow(PipelineRunResponse run)
    {
        Console.WriteLine($"{run.Id}\t{run.Description}\t{run.StatusText}\t{FormatDate(run.StartTime)}\t{FormatDate(run.EndTime)}\t{run.FabricPipelineId}\t{run.FabricRunId}");
    }

    private static string FormatDate(DateTime? value)
    {
        // "O" is the ISO 8601 round-trip format, and the invariant culture keeps the output the
        // same on every machine.
        return value?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static string Compact(string value)
    {
        // Replacing CR, LF and tab with spaces keeps a message on one line, so "a\r\nb" becomes "a
        // b"; Trim affects only the ends.
        return value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
    }

    /// <summary>
    /// Returns the trimmed value, or null when the input is null or only whitespace.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static string FormatParameterDefinition(PipelineParameterDefinitionResponse parameter)
    {
        // Produces text such as "Days:int (optional, default=7)"; the default part is omitted when
        // the default is blank.
        var required = parameter.Required ? "required" : "optional";
        var defaultValue = string.IsNullOrWhiteSpace(parameter.DefaultValue)
            ? string.Empty
            : $", default={parameter.DefaultValue}";

        return $"{parameter.Name}:{parameter.Type} ({required}{defaultValue})";
    }
}

/// <summary>
/// Builds one parameter list from the JSON argument and the Name=Value argument. Both share a
/// case-insensitive name set, so a name given in both sources is reported as duplicate_parameter.
/// </summary>
internal static class PipelineParameterParser
{
    public static bool TryParse(
        string? parameters,
        string? parametersJson,
        out List<PipelineParameterRequest> parsed,
        out string errorCode,
        out string errorMessage)
    {
        // The outputs are initialized up front so the caller always receives a list, even an empty
        // one, and empty error strings on success.
        parsed = new List<PipelineParameterRequest>();
        errorCode = string.Empty;
        errorMessage = string.Empty;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // JSON is parsed before the pairs, so JSON entries come first in the resulting list.
        if (!string.IsNullOrWhiteSpace(parametersJson) &&
            !TryParseJson(parametersJson, parsed, names, out errorCode, out errorMessage))
            return false;

        if (!string.IsNullOrWhiteSpace(parameters) &&
            !TryParsePairs(parameters, parsed, names, out errorCode, out errorMessage))
            return false;

        return true;
    }

    private static bool TryParseJson(
        string parametersJson,
        List<PipelineParameterRequest> parsed,
        HashSet<string> names,
        out string errorCode,
        out string errorMessage)
    {
        errorCode = string.Empty;
        errorMessage = string.Empty;

        try
        {
            // The document is disposed at the end of the try block; malformed text surfaces as a
            // JsonException, which is caught below.
            using var document = JsonDocument.Parse(parametersJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                errorCode = "invalid_parameters_json";
                errorMessage = "--parameters-json must be a JSON object.";
                return false;
            }

            // Properties are visited in document order, and a property name repeated inside the
            // JSON is rejected as a duplicate.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!TryAddParameter(property.Name, ConvertJsonValue(property.Value), parsed, names, out errorCode, out errorMessage))
                    return false;
            }
        }
        catch (JsonException ex)
        {
            errorCode = "invalid_parameters_json";
            errorMessage = $"--parameters-json is not valid JSON: {ex.Message}";
            return false;
        }

        return true;
    }

    private static bool TryParsePairs(
        string parameters,
        List<PipelineParameterRequest> parsed,
        HashSet<string> names,
        out string errorCode,
        out string errorMessage)
    {
        errorCode = string.Empty;
        errorMessage = string.Empty;

        // Empty entries are dropped and each entry is trimmed, so "A=1; B = x ;;" yields "A=1" and
        // "B = x". A value therefore cannot contain a semicolon.
        foreach (var rawPair in parameters.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An entry with no '=' or with '=' as its first character is rejected. Only the first
            // '=' splits the entry, so "Q=a=b" gives the name Q and the value "a=b".
            var separator = rawPair.IndexOf('=');
            if (separator <= 0)
            {
                errorCode = "invalid_parameters";
                errorMessage = "--parameters entries must use Name=Value format separated by semicolons.";
                return false;
            }

            var name = rawPair[..separator].Trim();
            var text = rawPair[(separator + 1)..].Trim();
            if (!TryAddParameter(name, ConvertTextValue(text), parsed, names, out errorCode, out errorMessage))
                return false;
        }

        return true;
    }

    private static bool TryAddParameter(
        string name,
        object? value,
        List<PipelineParameterRequest> parsed,
        HashSet<string> names,
        out string errorCode,
        out string errorMessage)
    {
        errorCode = string.Empty;
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(name))
        {
            errorCode = "invalid_parameter_name";
            errorMessage = "Pipeline parameter names must not be empty.";
            return false;
        }

        // HashSet.Add returns false for a name already seen under case-insensitive comparison, so
        // "Env" and "ENV" collide.
        if (!names.Add(name))
        {
            errorCode = "duplicate_parameter";
            errorMessage = $"Pipeline parameter '{name}' was provided more than once.";
            return false;
        }

        parsed.Add(new PipelineParameterRequest
        {
            Name = name,
            Value = value
        });
        return true;
    }

    /// <summary>
    /// Integers that fit in a long become long and other numbers become double, so 3 gives 3L and
    /// 2.5 gives 2.5. Arrays and objects are passed on as their raw JSON text, so [1,2] gives
    /// "[1,2]".
    /// </summary>
    private static object? ConvertJsonValue(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonValueKind.Number when element.TryGetInt64(out var integer) => integer,
            JsonValueKind.Number when element.TryGetDouble(out var floating) => floating,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => element.GetRawText()
        };
    }

    /// <summary>
    /// The checks run in a fixed order: "null" in any case, then bool, then long, then double, and
    /// finally the original string. "42" becomes the long 42 rather than a double, and "1e3"
    /// becomes the double 1000 because Float allows exponents. The invariant culture makes "1.5"
    /// parse the same everywhere, and with --parameters the text "true" always arrives as a bool.
    /// </summary>
    public static object? ConvertTextValue(string value)
    {
        if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase))
            return null;

        if (bool.TryParse(value, out var boolean))
            return boolean;

        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            return integer;

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var floating))
            return floating;

        return value;
    }
}
