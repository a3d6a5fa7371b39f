using System.Text.Json;
using QuaveLio.Cli.Auth;

namespace QuaveLio.Cli.Updates;

/// <summary>
/// What the update checks remember between runs.
/// </summary>
internal sealed record UpdateCheckState(
    DateTimeOffset? LastCheckedUtc,
    string? LastNotifiedVersion,
    string? LastAutoInstallVersion);

/// <summary>
/// Keeps the update-check state in a JSON file under the CLI's state root; a missing or corrupt
/// file reads as an empty state.
/// </summary>
internal sealed class UpdateCheckStateStore
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string StatePath => Path.Combine(ProfilePaths.CacheDirectory, "update-check.json");

    public UpdateCheckState Load()
    {
        try
        {
            using var fs = File.OpenRead(StatePath);
            return JsonSerializer.Deserialize<UpdateCheckState>(fs, JsonOpts) ?? new UpdateCheckState(null, null, null);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new UpdateCheckState(null, null, null);
        }
    }

    public void Save(UpdateCheckState state)
    {
        Directory.CreateDirectory(ProfilePaths.CacheDirectory);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, JsonOpts));
    }
}
