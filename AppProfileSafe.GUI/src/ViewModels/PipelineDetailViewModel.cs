using AppProfileSafe.Core.Events.Pipeline;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>Queue and dead-letter counts of the event pipeline, per sink.</summary>
public sealed class PipelineDetailViewModel
{
    public PipelineDetailViewModel(IEventQueueStore queueStore)
    {
        ArgumentNullException.ThrowIfNull(queueStore);
        Active = queueStore.GetActiveSummary();
        DeadLetter = queueStore.GetDeadLetterSummary();
    }

    public QueueSummary Active { get; }

    public QueueSummary DeadLetter { get; }
}
