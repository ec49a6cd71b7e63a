using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Latch.Core.Ipc;

/// <summary>
/// Serialized in-process command executor. It preserves a per-queue order and contains failures
/// so one queued command cannot block unrelated future work, but it owns no transport and adds
/// no storage or persisted queue semantics.
/// </summary>
public sealed class SerialCommandQueue<T> : IAsyncDisposable
{
    /// <summary>
    /// SingleReader holds because only the pump reads; no synchronous continuations keeps writers
    /// from running pump code inline.
    /// </summary>
    private readonly Channel<T> _items = Channel.CreateUnbounded<T>(new UnboundedChannelOptions
    {
        SingleReader = true,
        AllowSynchronousContinuations = false,
    });
    private readonly Func<T, CancellationToken, Task> _handle;
    private readonly ILogger _log;
    private readonly Task _pump;
    private readonly CancellationTokenSource _stopping = new();

    public SerialCommandQueue(Func<T, CancellationToken, Task> handle, ILogger log)
    {
        _handle = handle;
        _log = log;
        _pump = Task.Run(PumpAsync);
    }

    public bool Enqueue(T item) => _items.Writer.TryWrite(item);

    public int Handled { get; private set; }

    private async Task PumpAsync()
    {
        try
        {
            // Items run strictly one at a time in enqueue order; a handler that never completes
            // stalls every later item.
            await foreach (var item in _items.Reader.ReadAllAsync(_stopping.Token).ConfigureAwait(false))
            {
                // A failure is logged and the loop goes on, so one bad command never stops the
                // queue, even one that throws a cancellation of its own; only disposal ends the pump.
                try { await _handle(item, _stopping.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException || !_stopping.IsCancellationRequested)
                { _log.LogError(ex, "Queued command {Command} failed", item?.GetType().Name ?? "<null>"); }
                finally { Handled++; }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing first makes later Enqueue calls return false; cancelling then drops items
        // still queued instead of draining them.
        _items.Writer.TryComplete();
        await _stopping.CancelAsync().ConfigureAwait(false);
        try { await _pump.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _stopping.Dispose();
    }
}
