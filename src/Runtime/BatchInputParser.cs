/*
 * Turns raw bulk-write text into a Result. On success it holds a non-empty item list plus an
 * optional scenario description and dry-run flag; on failure it holds an error code and message.
 * Parse accepts a bare JSON array, or an object carrying items alongside the two optional
 * overrides. Items are checked in order and the first bad one rejects the batch, so input is
 * accepted whole or not at all. JSON and number-format failures become invalid_input results
 * instead of propagating.
 */
using System.Globalization;
using System.Text.Json;
using QuaveLio.Cli.Http;

namespace QuaveLio.Cli.Runtime;

/// <summary>
/// Parses bulk-write input: a JSON array of items, or an object with an <c>items</c> array.
/// </summary>
internal static class BatchInputParser
{
    /// <summary>
    /// On failure Items is an empty list, never null, and the overrides are null and false.
    /// </summary>
    public sealed record Result(
        bool Success,
        List<PortfolioMetricValueBatchItemModel> Items,
        string? ScenarioOverride,
        bool DryRunOverride,
        string? ErrorCode,
        string? ErrorMessage);

    public static Result Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Error("empty_input", "Batch input is empty.");
        }

        // These defaults stay when the input is a bare array, or when the object omits these keys
        // or gives them another JSON type; for example, dryRun as the string "true" leaves false.
        string? scenario = null;
        bool dryRun = false;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            JsonElement root = doc.RootElement;
            JsonElement itemsElement;

            if (root.ValueKind == JsonValueKind.Array)
            {
                itemsElement = root;
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("scenarioDescription", out JsonElement s) && s.ValueKind == JsonValueKind.String)
                {
                    scenario = s.GetString();
                }

                if (root.TryGetProperty("dryRun", out JsonElement d)
                    && (d.ValueKind == JsonValueKind.True || d.ValueKind == JsonValueKind.False))
                {
                    dryRun = d.GetBoolean();
                }

                if (!(root.TryGetProperty("items", out itemsElement) && itemsElement.ValueKind == JsonValueKind.Array))
                {
                    return Error("invalid_input", "Input object must contain an `items` array.");
                }
            }
            else
            {
                return Error("invalid_input", "Input must be a JSON array or an object with `items`.");
            }

            List<PortfolioMetricValueBatchItemModel> items = new();
            foreach (JsonElement element in itemsElement.EnumerateArray())
            {
                PortfolioMetricValueBatchItemModel item = new();

                // Each item must be an object whose metricId is a JSON number that fits Int32;
                // a bare number, 1.5 or 3000000000 rejects the whole batch.
                if (element.ValueKind != JsonValueKind.Object
                    || !element.TryGetProperty("metricId", out JsonElement metricIdElement)
                    || metricIdElement.ValueKind != JsonValueKind.Number
                    || !metricIdElement.TryGetInt32(out int metricId))
                {
                    return Error("invalid_input", "Each item requires a numeric `metricId`.");
                }

                item.MetricId = metricId;

                // With the invariant culture, TryParseExact wants a four-digit year and two-digit
                // month and day; single-digit parts, other separators or a trailing time all fail.
                if (!element.TryGetProperty("date", out JsonElement dateElement)
                    || dateElement.ValueKind != JsonValueKind.String
                    || !DateOnly.TryParseExact(dateElement.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date))
                {
                    return Error("invalid_input", $"Item metricId={metricId}: `date` must be yyyy-MM-dd.");
                }

                item.Date = date;

                // Value is optional: a missing value, JSON null or a string leaves item.Value as
                // the model sets it.
                if (element.TryGetProperty("value", out JsonElement valueElement)
                    && valueElement.ValueKind == JsonValueKind.Number)
                {
                    // GetDecimal throws FormatException when the number exceeds decimal range;
                    // it is caught below with JsonException.
                    item.Value = valueElement.GetDecimal();
                }

                // A currency code of any other JSON type is skipped rather than rejected.
                if (element.TryGetProperty("isoCurrencyCode", out JsonElement isoElement)
                    && isoElement.ValueKind == JsonValueKind.String)
                {
                    item.IsoCurrencyCode = isoElement.GetString();
                }

                items.Add(item);
            }

            // Reached with [] or with an object whose items array is empty; it is reported as
            // empty_input, the same as blank text.
            if (items.Count == 0)
            {
                return Error("empty_input", "Batch contains no items.");
            }

            return new Result(true, items, scenario, dryRun, null, null);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return Error("invalid_input", "Could not parse batch input: " + ex.Message);
        }
    }

    private static Result Error(string code, string message)
    {
        return new Result(false, new List<PortfolioMetricValueBatchItemModel>(), null, false, code, message);
    }
}
