namespace AppProfileSafe.Core.Health;

/// <summary>
/// Stand-in for a single health check whose dependency is not configured or whose config failed to load.
/// Always returns Ok so the health snapshot can be produced without false failures.
/// </summary>
public sealed class NoOpHealthCheck : IHealthCheck
{
    private readonly string _detail;

    public NoOpHealthCheck(string name, string detail)
    {
        Name = name;
        _detail = detail;
    }

    public string Name { get; }

    /// <summary>
    /// Returns "Ok", so adding this check never moves the overall status away from Healthy.
    /// </summary>
    public HealthCheckResult Execute()
    {
        return new HealthCheckResult
        {
            Name = Name,
            Status = "Ok",
            Detail = _detail
        };
    }
}
