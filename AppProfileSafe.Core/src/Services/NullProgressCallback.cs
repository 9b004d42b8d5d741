namespace AppProfileSafe.Core.Services;

/// <summary>
/// Progress callback that discards every report.
/// </summary>
public sealed class NullProgressCallback : IProgressCallback
{
    public static NullProgressCallback Instance { get; } = new();

    private NullProgressCallback()
    {
    }

    public void ReportDetailedProgress(string app, string type, string source, string destination, string result)
    {
    }
}
