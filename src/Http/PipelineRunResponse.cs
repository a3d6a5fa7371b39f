/*
 * Holds one pipeline run as the Portal reports it: id, description, status text, start and end
 * times, duration text, pipeline and run ids, and error or return messages.
 */
namespace QuaveLio.Cli.Http;

internal sealed class PipelineRunResponse
{
    public int Id { get; set; }
    public string Description { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string? Duration { get; set; }
    public string? FabricPipelineId { get; set; }
    public string? FabricRunId { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ReturnMessage { get; set; }
}
