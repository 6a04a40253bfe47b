using System;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoOrganizerAI.Utilities;

/// <summary>
/// Pause/resume signal for background workers.
///
/// Workers call WaitWhilePausedAsync() at yield points and wait until
/// Resume() is called or cancellation is requested.
/// </summary>
public sealed class PauseTokenSource
{
    /// <summary>
    /// null means running; a non-null source means paused, and waiters await its task.
    /// </summary>
    private volatile TaskCompletionSource<bool>? _pausedTcs;

    /// <summary>True if currently paused.</summary>
    public bool IsPaused => _pausedTcs != null;

    /// <summary>Exposed token view of the pause state.</summary>
    public PauseToken Token => new(this);

    public void Pause()
    {
        if (_pausedTcs == null)
        {
            // RunContinuationsAsynchronously stops Resume from running worker continuations inline
            // on the caller's thread.
            var candidate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // CompareExchange keeps concurrent Pause calls from replacing a source that workers
            // may already be awaiting.
            Interlocked.CompareExchange(ref _pausedTcs, candidate, null);
        }
    }

    public void Resume()
    {
        // Exchange clears the state and releases the exact source waiters captured, so a Pause
        // right after Resume creates a fresh one.
        Interlocked.Exchange(ref _pausedTcs, null)?.TrySetResult(true);
    }

    /// <summary>Waits until Resume() has been observed or cancellation is requested.</summary>
    internal async ValueTask WaitWhilePausedAsync(CancellationToken ct = default)
    {
        // Captured once so a concurrent Resume cannot null it between the check and the await.
        TaskCompletionSource<bool>? tcs = _pausedTcs;
        if (tcs == null) return;

        // Cancelling ends only this worker's wait; the shared source stays pending for the
        // other waiters until Resume's TrySetResult completes it.
        await tcs.Task.WaitAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>Readonly wrapper that passes pause state into extensions.</summary>
public readonly struct PauseToken
{
    private readonly PauseTokenSource? _source;
    public PauseToken(PauseTokenSource source) => _source = source;
    public bool IsPaused => _source?.IsPaused ?? false;
    /// <summary>
    /// A default PauseToken has no source and never waits.
    /// </summary>
    public ValueTask WaitWhilePausedAsync(CancellationToken ct = default) =>
        _source?.WaitWhilePausedAsync(ct) ?? ValueTask.CompletedTask;
}
