/*
 * Holds the event pipeline's tunables; EventPipelineService reads the attempt limit, send timeout,
 * batch size and backoff from here.
 */
namespace AppProfileSafe.Core.Events.Pipeline;

public class EventPipelineConfig
{
    public string? EventPipelineFolder { get; set; }

    public int MaxRetries { get; set; } = 10;

    public int SendTimeoutSeconds { get; set; } = 3;

    public int FlushBatchSize { get; set; } = 100;

    public BackoffPolicy Backoff { get; set; } = BackoffPolicy.Default;
}
