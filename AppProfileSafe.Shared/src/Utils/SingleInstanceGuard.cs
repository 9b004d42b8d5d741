using System;
using System.Threading;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Prevents multiple instances of the same application from running concurrently.
/// Uses a named mutex; the mutex is held until the guard is disposed.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex? _mutex;
    private readonly bool _ownsMutex;

    private SingleInstanceGuard(Mutex? mutex, bool ownsMutex)
    {
        _mutex = mutex;
        _ownsMutex = ownsMutex;
    }

    /// <summary>True when this process holds the mutex and is allowed to run.</summary>
    public bool Acquired => _mutex is not null && _ownsMutex;

    /// <summary>
    /// Attempts to acquire the mutex. The result is not acquired if another instance is already running.
    /// </summary>
    public static SingleInstanceResult TryAcquire(string mutexName)
    {
        if (string.IsNullOrWhiteSpace(mutexName))
        {
            return new SingleInstanceResult(guard: null, acquired: false, error: "Mutex name is required.");
        }

        // On non-Windows platforms, skip cross-process enforcement.
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the guard always reports success and holds no mutex, so any number of
            // instances can run.
            return new SingleInstanceResult(new SingleInstanceGuard(mutex: null, ownsMutex: true), acquired: true, error: null);
        }

        Mutex? mutex = null;
        try
        {
            // The mutex is not owned at creation; ownership comes only from the zero-timeout wait
            // below.
            mutex = new Mutex(initiallyOwned: false, name: mutexName, out _);

            bool owned;
            try
            {
                // A zero timeout checks without blocking, so a second instance fails immediately.
                owned = mutex.WaitOne(TimeSpan.Zero, exitContext: false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so a crashed earlier
                // instance does not block restarts.
                owned = true;
            }

            if (!owned)
            {
                // The handle is released on refusal so this process keeps no reference to the
                // other instance's mutex.
                mutex.Dispose();
                return new SingleInstanceResult(guard: null, acquired: false, error: "Another instance is already running.");
            }

            return new SingleInstanceResult(new SingleInstanceGuard(mutex, ownsMutex: true), acquired: true, error: null);
        }
        catch (Exception ex)
        {
            mutex?.Dispose();
            return new SingleInstanceResult(guard: null, acquired: false, error: "Mutex acquisition failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        try
        {
            if (_mutex is not null && _ownsMutex)
            {
                // ReleaseMutex must run on the thread that acquired the mutex, otherwise it throws
                // and the exception is swallowed below.
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
        }
        catch (Exception)
        {
            // Intentionally swallowed: releasing during shutdown is best-effort.
        }
    }
}

/// <summary>
/// Guard is non-null only when Acquired is true. The caller must keep it alive and dispose it to
/// release the mutex.
/// </summary>
public readonly struct SingleInstanceResult
{
    public SingleInstanceResult(SingleInstanceGuard? guard, bool acquired, string? error)
    {
        Guard = guard;
        Acquired = acquired;
        Error = error;
    }

    public SingleInstanceGuard? Guard { get; }
    public bool Acquired { get; }
    public string? Error { get; }
}
