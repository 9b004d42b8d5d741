/*
 * Contract for a named check that executes and returns a HealthCheckResult.
 */
namespace AppProfileSafe.Core.Health;

public interface IHealthCheck
{
    string Name { get; }

    HealthCheckResult Execute();
}
