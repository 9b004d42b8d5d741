using AppProfileSafe.Core.Services;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// Progress callback for an export or import running off the UI thread: carries the window's
/// cancellation token and posts every report to the thread that created it.
/// </summary>
public sealed class GuiProgressCallback : IProgressCallback
{
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private readonly Action<string> _addActivity;
    private readonly Action<int, int> _setProgress;

    public GuiProgressCallback(CancellationToken cancellationToken, Action<string> addActivity, Action<int, int> setProgress)
    {
        CancellationToken = cancellationToken;
        _addActivity = addActivity;
        _setProgress = setProgress;
    }

    public CancellationToken CancellationToken { get; }

    public void ReportDetailedProgress(string app, string type, string source, string destination, string result)
        => Post(() => _addActivity($"{app} {type}: {(string.IsNullOrEmpty(destination) ? source : destination)} - {result}"));

    public void SetProgress(int current, int maximum) => Post(() => _setProgress(current, maximum));

    public void AddActivity(string message, string result) => Post(() => _addActivity($"{message} - {result}"));

    private void Post(Action action)
    {
        if (_uiContext is null)
            action();
        else
            _uiContext.Post(_ => action(), null);
    }
}
