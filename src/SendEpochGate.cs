/*
 * Runs a send under a semaphore only while the caller's socket and generation are still current,
 * returning false without sending once either has changed.
 */
namespace DalveRel;

static class SendEpochGate
{
    public static async Task<bool> RunAsync(SemaphoreSlim gate, object expectedSocket,
        long generation, CancellationToken token, Func<object> currentSocket,
        Func<long> currentGeneration, Func<Task> send)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested();
            // The check runs after the gate is acquired, so a reconnect that finished while this
            // call was waiting is seen; the socket is compared by reference.
            if (!ReferenceEquals(expectedSocket, currentSocket()) || generation != currentGeneration()) return false;
            await send().ConfigureAwait(false);
            return true;
        }
        finally { gate.Release(); }
    }
}
