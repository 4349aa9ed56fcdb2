/*
 * Keeps an IManagerModel from going idle while work runs by resetting its idle timer from a
 * background task.
 */
using Obratia.Glimpse.Core;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public static class ManagerModelExt
{
    /// <summary>
    /// Ensures idle timer is reset periodically until cancellation.
    /// </summary>
    /// <returns>Disposable</returns>
    public static IDisposable ManagerModelResetIdleTimerLoop(this IManagerModel managerModel, CancellationToken cancellationToken)
    {
        var cts = new CancellationTokenSource();
        // The loop stops when the caller's token is cancelled. It also stops when the returned
        // object is disposed, which cancels only this internal source.
        cancellationToken.Register(cts.Cancel);
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    managerModel.ResetIdleTimer();
                    // The first reset happens at once and then every 5 seconds. A cancellation
                    // during the wait ends the loop through the caught exception.
                    await Task.Delay(TimeSpan.FromSeconds(5), cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore
            }
        });
        return System.Reactive.Disposables.Disposable.Create(cts.Cancel);
    }
}
