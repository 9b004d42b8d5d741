/*
 * Runs an async refresh callback so that bursts of requests collapse into as few runs as possible.
 * Request and RequestNow set flags under _gate and start PumpAsync only if no pump is active. The
 * pump loops: it waits the window (unless RequestNow asked to skip it), consumes the pending flag,
 * and runs the refresh while requests keep arriving. The _active, _requested and _skipWindow flags
 * are shared between callers and the pump and are only touched inside the lock.
 */
using System;
using System.Threading.Tasks;
namespace AppProfileSafe.GUI.ViewModels;
public sealed class CoalescingRefreshScheduler
{
    private readonly object _gate = new();
    private readonly Func<Task> _refresh;
    private readonly TimeSpan _window;
    private readonly Func<TimeSpan, Task> _delay;
    private readonly Action<Exception>? _onError;
    /// <summary>
    /// While true, a pump loop owns the work, and Enqueue only marks _requested instead of starting
    /// a second pump.
    /// </summary>
    private bool _active;
    private bool _requested;
    private bool _skipWindow;
    public CoalescingRefreshScheduler(
        Func<Task> refresh,
        TimeSpan window,
        Func<TimeSpan, Task>? delay = null,
        Action<Exception>? onError = null)
    {
        _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        _window = window;
        _delay = delay ?? (w => Task.Delay(w));
        _onError = onError;
    }
    public void Request()
    {
        Enqueue(skipWindow: false);
    }
    public void RequestNow()
    {
        Enqueue(skipWindow: true);
    }
    private void Enqueue(bool skipWindow)
    {
        lock (_gate)
        {
            _requested = true;
            if (skipWindow)
            {
                _skipWindow = true;
            }
            if (_active)
            {
                return;
            }
            _active = true;
        }
        // The task is discarded; exceptions from delay or refresh are caught inside PumpAsync and
        // passed to _onError.
        _ = PumpAsync();
    }
    private async Task PumpAsync()
    {
        while (true)
        {
            bool delayFirst;
            lock (_gate)
            {
                // The skip applies to the next pass only; clearing it here makes later passes wait
                // the window again.
                delayFirst = !_skipWindow;
                _skipWindow = false;
            }
            try
            {
                if (delayFirst)
                {
                    await _delay(_window).ConfigureAwait(false);
                }
                bool more;
                // _active is cleared in the same lock that reads _requested, so a request arriving
                // after this sees no active pump and starts a new one rather than being lost.
                lock (_gate)
                {
                    more = _requested;
                    _requested = false;
                    if (!more)
                    {
                        _active = false;
                    }
                }
                if (!more)
                {
                    break;
                }
                await _refresh().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failure ends the pump; a flag set during the failed pass is not run until the
                // next request.
                lock (_gate)
                {
                    _active = false;
                }
                _onError?.Invoke(ex);
                break;
            }
        }
    }
}
