/*
 * Lets async code wait on a gate: Set completes a shared task so current and later waiters pass,
 * and Reset swaps in a fresh task under the same lock.
 */
namespace LauncherApp.Utils;

/// <summary>Ворота для async-кода: пока событие установлено, WaitAsync проходит сразу, после Reset — ждёт Set или отмену.</summary>
public sealed class AsyncManualResetEvent
{
    private readonly object _sync = new();
    private TaskCompletionSource _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsSet
    {
        get { lock (_sync) return _tcs.Task.IsCompleted; }
    }

    public void Set()
    {
        lock (_sync) _tcs.TrySetResult();
    }

    public void Reset()
    {
        lock (_sync)
        {
            // Replacing only a completed source keeps pending waiters attached to the task that
            // the next Set completes.
            if (_tcs.Task.IsCompleted)
                _tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public Task WaitAsync(CancellationToken ct)
    {
        lock (_sync) return _tcs.Task.WaitAsync(ct);
    }
}
