/*
 * Prints decimals invariantly without trailing zeros, so 1.50 becomes 1.5; null prints as a dash.
 */
using System.Globalization;

namespace QuaveLio.Cli.Runtime;

internal static class CliFormat
{
    public static string FormatDecimal(decimal? value)
    {
        return value?.ToString("0.############", CultureInfo.InvariantCulture) ?? "-";
    }
}
