using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Logging;
using Microsoft.UI.Dispatching;

namespace PhotoOrganizerAI.Helpers;

/// <summary>
/// Centralized helper for dispatching work to the UI thread of
/// the main window, with exceptions caught and logged.
///
/// Usage:
///     UiDispatcher.PostSync(() => MyList.Items.Add(item));
///     await UiDispatcher.RunSyncAsync(() => Panel.Visibility = ...);
/// </summary>
public static class UiDispatcher
{
    /// <summary>
    /// Both fields are static and replaced by each Initialize call; until then every method runs
    /// work on the calling thread.
    /// </summary>
    private static DispatcherQueue? _queue;
    private static ILogger? _logger;

    /// <summary>
    /// Called once at app startup with the main window's DispatcherQueue
    /// and a logger. Subsequent calls just update the queue/logger.
    /// </summary>
    public static void Initialize(DispatcherQueue queue, ILogger logger)
    {
        _queue = queue;
        _logger = logger;
    }

    /// <summary>
    /// True if the caller is already on the UI thread. Useful for
    /// short-circuit code paths that don't need to marshal.
    /// </summary>
    public static bool HasThreadAccess => _queue?.HasThreadAccess ?? false;

    /// <summary>
    /// Fire-and-forget dispatch: enqueue work for the UI thread and
    /// return immediately. Exceptions are caught and logged.
    /// </summary>
    /// <param name="action">Work to run on the UI thread.</param>
    /// <param name="priority">Dispatcher priority. Default = Normal.</param>
    /// <param name="caller">Auto-filled caller member name (for log diagnostics).</param>
    public static void Post(
        Func<Task> action,
        DispatcherQueuePriority priority = DispatcherQueuePriority.Normal,
        [CallerMemberName] string caller = "")
    {
        // Without a queue the work runs on the thread pool, so it must not touch UI objects.
        if (_queue == null)
        {
            // No dispatcher available; run on the thread-pool and catch.
            _ = Task.Run(async () =>
            {
                try { await action(); }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "UiDispatcher.Post failed in {Caller}", caller);
                    CrashLogger.Write(ex, $"UiDispatcher.Post [{caller}]");
                }
            });
            return;
        }
        // The TryEnqueue result is ignored; if the queue refuses, the action silently never runs.
        _queue.TryEnqueue(priority, async () =>
        {
            try { await action(); }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.Post failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.Post [{caller}]");
            }
        });
    }

    /// <summary>
    /// Fire-and-forget synchronous dispatch for simple code blocks that
    /// don't need async semantics.
    /// </summary>
    public static void PostSync(
        Action action,
        DispatcherQueuePriority priority = DispatcherQueuePriority.Normal,
        [CallerMemberName] string caller = "")
    {
        if (_queue == null)
        {
            // Without a queue the action runs synchronously on the caller before PostSync returns.
            try { action(); }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.PostSync failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.PostSync [{caller}]");
            }
            return;
        }
        _queue.TryEnqueue(priority, () =>
        {
            try { action(); }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.PostSync failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.PostSync [{caller}]");
            }
        });
    }

    /// <summary>
    /// Async dispatch: enqueue work and await its UI execution. The returned
    /// task completes when the work finishes on the UI thread (or fails).
    ///
    /// If already on the UI thread, runs inline (no requeue).
    /// </summary>
    public static Task RunAsync(
        Func<Task> action,
        DispatcherQueuePriority priority = DispatcherQueuePriority.Normal,
        [CallerMemberName] string caller = "")
    {
        if (_queue == null)
        {
            // Without a queue, exceptions are neither caught nor logged: a synchronous throw from
            // action propagates to the caller.
            return action();
        }

        // If already on the UI thread, run inline to avoid unnecessary requeue.
        if (_queue.HasThreadAccess)
        {
            // Only a synchronous throw is caught here; a faulted task returned by action is passed
            // back without being logged.
            try { return action(); }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.RunAsync (inline) failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.RunAsync [inline] [{caller}]");
                return Task.FromException(ex);
            }
        }

        // RunContinuationsAsynchronously keeps awaiting callers from resuming inline on the UI
        // thread inside TrySetResult.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool enqueued = _queue.TryEnqueue(priority, async () =>
        {
            try
            {
                await action();
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.RunAsync failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.RunAsync [{caller}]");
                tcs.TrySetException(ex);
            }
        });
        if (!enqueued)
        {
            _logger?.LogWarning("UiDispatcher.RunAsync: DispatcherQueue rejected enqueue for {Caller}.", caller);
            // A refused enqueue completes the task as canceled, so awaiters see
            // TaskCanceledException rather than hanging.
            tcs.TrySetCanceled();
        }
        return tcs.Task;
    }

    /// <summary>
    /// Async dispatch with return value.
    /// </summary>
    public static Task<T> RunAsync<T>(
        Func<Task<T>> action,
        DispatcherQueuePriority priority = DispatcherQueuePriority.Normal,
        [CallerMemberName] string caller = "")
    {
        if (_queue == null)
        {
            // Same as the non-generic overload: no queue means no logging and a synchronous throw
            // escapes.
            return action();
        }

        if (_queue.HasThreadAccess)
        {
            try { return action(); }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.RunAsync<T> (inline) failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.RunAsync<T> [inline] [{caller}]");
                return Task.FromException<T>(ex);
            }
        }

        // Same shape as RunAsync: result, exception or cancellation each complete the task exactly
        // once.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool enqueued = _queue.TryEnqueue(priority, async () =>
        {
            try
            {
                var result = await action();
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.RunAsync<T> failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.RunAsync<T> [{caller}]");
                tcs.TrySetException(ex);
            }
        });
        if (!enqueued)
        {
            _logger?.LogWarning("UiDispatcher.RunAsync<T>: DispatcherQueue rejected enqueue for {Caller}.", caller);
            tcs.TrySetCanceled();
        }
        return tcs.Task;
    }

    /// <summary>
    /// Synchronous dispatch returning a Task that completes on the UI thread.
    /// Useful for code that needs to run on UI but is composed asynchronously.
    /// </summary>
    public static Task RunSyncAsync(
        Action action,
        DispatcherQueuePriority priority = DispatcherQueuePriority.Normal,
        [CallerMemberName] string caller = "")
    {
        if (_queue == null)
        {
            // Unlike the other no-queue paths, failures here go into the returned task without
            // logging.
            try { action(); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }

        if (_queue.HasThreadAccess)
        {
            try { action(); return Task.CompletedTask; }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.RunSyncAsync (inline) failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.RunSyncAsync [inline] [{caller}]");
                return Task.FromException(ex);
            }
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool enqueued = _queue.TryEnqueue(priority, () =>
        {
            try
            {
                action();
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.RunSyncAsync failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.RunSyncAsync [{caller}]");
                tcs.TrySetException(ex);
            }
        });
        if (!enqueued)
        {
            _logger?.LogWarning("UiDispatcher.RunSyncAsync: DispatcherQueue rejected enqueue for {Caller}.", caller);
            tcs.TrySetCanceled();
        }
        return tcs.Task;
    }

    /// <summary>
    /// Convenience: ensures the action runs on the UI thread. If already
    /// on the UI thread, runs inline (synchronously); otherwise enqueues.
    /// </summary>
    public static void EnsureOnUi(
        Action action,
        [CallerMemberName] string caller = "")
    {
        // A null queue counts as no access, so the else branch defers to PostSync, which then runs
        // the action inline.
        if (_queue?.HasThreadAccess ?? false)
        {
            try { action(); }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "UiDispatcher.EnsureOnUi failed in {Caller}", caller);
                CrashLogger.Write(ex, $"UiDispatcher.EnsureOnUi [{caller}]");
            }
        }
        else
        {
            PostSync(action, caller: caller);
        }
    }
}
