using System.Net;
using System.Text.Json;
using QuaveLio.Cli.Http;

namespace QuaveLio.Cli.Runtime;

/// <summary>
/// Writes command results as text, or with --json as the envelope
/// <c>{ success, command, portalBaseUrl, statusCode, response | error { code, message, details } }</c>.
/// </summary>
internal static class CliOutput
{
    /// <summary>
    /// True for a successful call; otherwise writes the failure, sets exit code 1 and returns false.
    /// </summary>
    public static bool HandleApiFailure<T>(PortalApiResult<T> result, bool json, string portalBaseUrl, string command)
    {
        if (result.IsSuccess)
        {
            return true;
        }

        var code = result.Error?.Code ?? "http_" + (int)result.StatusCode;
        var message = result.Error?.Message ?? $"{(int)result.StatusCode} {result.ReasonPhrase}".Trim();
        if (json)
        {
            CliJson.Write(new
            {
                success = false,
                command,
                portalBaseUrl,
                statusCode = (int)result.StatusCode,
                error = new { code, message, details = result.Error is null ? result.Body : null },
            });
        }
        else
        {
            Console.Error.WriteLine($"{command} failed ({(int)result.StatusCode} {result.ReasonPhrase}): {code}: {message}");
        }

        Environment.ExitCode = 1;
        return false;
    }

    public static void WriteJsonSuccess(string command, PortalSession session, object? response, HttpStatusCode statusCode)
    {
        CliJson.Write(new
        {
            success = true,
            command,
            portalBaseUrl = session.Config.PortalBaseUrl,
            statusCode = (int)statusCode,
            response,
        });
    }

    /// <summary>
    /// Writes a local error; the caller sets the exit code.
    /// </summary>
    public static void WriteCommandError(bool json, string code, string message)
    {
        if (json)
        {
            CliJson.Write(new { success = false, error = new { code, message } });
            return;
        }

        Console.Error.WriteLine(message);
    }
}

internal static class CliJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static void Write(object value)
    {
        Console.WriteLine(JsonSerializer.Serialize(value, Options));
    }
}
