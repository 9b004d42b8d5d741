/*
 * Runs an action up to retryCount + 1 times, waiting between failures with exponential backoff
 * plus 0 to 199 ms of random jitter. The last attempt's exception propagates to the caller.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AppProfileSafe.Core.Utils;

public static class RetryPolicy
{
    public static async Task ExecuteAsync(Func<Task> action, int retryCount, CancellationToken ct = default)
    {
        for (int i = 0; i <= retryCount; i++)
        {
            try
            {
                await action().ConfigureAwait(false);
                return;
            }
            catch (Exception) when (i < retryCount)
            {
                // Attempt i waits 500·2^i ms plus jitter, so about 500, 1000 and 2000 ms for i =
                // 0, 1 and 2. The token cancels only the wait, not a running action.
                var delayMs = (int)(Math.Pow(2, i) * 500) + Random.Shared.Next(0, 200);
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
        }
    }

    public static void Execute(Action action, int retryCount)
    {
        for (int i = 0; i <= retryCount; i++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception) when (i < retryCount)
            {
                var delayMs = (int)(Math.Pow(2, i) * 500) + Random.Shared.Next(0, 200);
                Thread.Sleep(delayMs);
            }
        }
    }
}
