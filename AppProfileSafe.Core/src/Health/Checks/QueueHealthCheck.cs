/*
 * Reports the event queue's pending and dead-lettered counts as Ok or Warn; it never reports Fail.
 */
using AppProfileSafe.Core.Events.Pipeline;

namespace AppProfileSafe.Core.Health.Checks;

public class QueueHealthCheck : IHealthCheck
{
    private readonly IEventQueueStore _queue;

    public string Name => "EventQueue";

    public QueueHealthCheck(IEventQueueStore queue)
    {
        _queue = queue;
    }

    public HealthCheckResult Execute()
    {
        var activeSummary = _queue.GetActiveSummary();
        var dlSummary = _queue.GetDeadLetterSummary();

        // Any dead-lettered event gives Warn regardless of backlog. Otherwise only more than 100
        // pending events warns, so exactly 100 is still Ok.
        string status = "Ok";
        if (dlSummary.TotalDeadLettered > 0)
            status = "Warn";
        else if (activeSummary.TotalPending > 100)
            status = "Warn";

        return new HealthCheckResult
        {
            Name = Name,
            Status = status,
            Detail = $"Pending: {activeSummary.TotalPending}, DeadLettered: {dlSummary.TotalDeadLettered}, Oldest: {activeSummary.OldestPendingUtc}"
        };
    }
}
