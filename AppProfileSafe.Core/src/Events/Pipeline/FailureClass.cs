namespace AppProfileSafe.Core.Events.Pipeline;

/// <summary>
/// Classification of a failed delivery attempt.
/// </summary>
public enum FailureClass
{
    /// <summary>Temporary error, retry is possible and likely successful.</summary>
    Transient,
    /// <summary>Permanent error, no retry should be attempted.</summary>
    Permanent
}
