namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// All board renderer/rule-check work shares ONE process-wide execution gate of width one, so
/// the harness work and the corpus review route never run board work concurrently.
/// </summary>
public static class BoardWorkGate
{
    /// <summary>
    /// Initial and maximum count of one make this a mutex. SemaphoreSlim is not reentrant, so work
    /// that calls RunAsync again deadlocks.
    /// </summary>
    private static readonly SemaphoreSlim s_gate = new(1, 1);

    /// <summary>
    /// Runs <paramref name="work"/> under the process-wide board-work gate.
    /// </summary>
    /// <exception cref="OperationCanceledException">Cancelled while queued for the gate.</exception>
    public static async Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        // The wait sits outside the try, so a cancelled wait never calls Release and cannot
        // over-release the gate.
        await s_gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Held until the returned task completes, not just until work() returns, so
            // asynchronous board work stays serialized.
            return await work().ConfigureAwait(false);
        }
        finally
        {
            s_gate.Release();
        }
    }
}
