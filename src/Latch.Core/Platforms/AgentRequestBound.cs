using System;
using System.Threading;
using System.Threading.Tasks;

namespace Latch.Core.Platforms;

/// <summary>
/// Budgets for inbound agent requests. A request handler awaits work
/// proportional to remote state (a save blocks on remote state moving,
/// folder creation on creating a whole folder chain) and embedder callbacks,
/// so an un-budgeted handler let a hung callback or a dead service connection
/// strand one thread per request until the 128-worker pool starved every
/// other request.
/// </summary>
public static class AgentRequestBound
{
    /// <summary>
    /// Patience for the embedder to reach its service connection. Sized for the
    /// ElevatedService decision timeout (25s) plus one reconnect: a request
    /// pinned for a presence decision legitimately waits the full decision
    /// timeout before refusing, and a shorter wait refused interactive locks
    /// that would have been granted.
    /// </summary>
    public static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Overall budget for one inbound agent request. Must stay below the
    /// client's 30s IpcPolicy deadline so the agent answers before the client
    /// gives up and takes its fail-closed path; 25s also outlasts the 20s
    /// coalescing wait a save or create can sit in before doing its work.
    /// </summary>
    public static readonly TimeSpan AgentDeadline = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Run <paramref name="operation"/> under <paramref name="deadline"/>.
    /// If it is still running at the deadline, <paramref name="onDeadline"/>
    /// yields the reply and the handler returns; the work keeps running
    /// detached on its thread-pool thread, a one-shot task that completes or
    /// faults on its own (observed so an unobserved fault cannot take the
    /// process down).
    ///
    /// The terminal semantics are deliberately <b>abandon, not cancel</b>:
    /// the late-drive race means abandonment is what makes a
    /// request that missed its deadline visibly Unconfirmed across the
    /// 25s/30s boundary instead of silently completing work the client has
    /// already declared unconfirmed. For a drive the client may still see
    /// through to Online, however, the drive is returned as a
    /// <b>completion</b>, not orphaned: the serial drive envelope keeps
    /// servicing finished drives and releases one only on confirmation or on
    /// the next drive, which strictly supersedes it. The detached task can
    /// leak per timeout, but that is the established abandon-on-timeout
    /// choice; before it the drive was forfeited outright, which starved
    /// every other request behind it at the connection limit.
    ///
    /// Only the wait is budgeted. Cancelling mid-operation is a safety
    /// decision that needs the resource-audit treatment — a cancel
    /// between a sync acquire and commit must not leak the mutex — so it
    /// lands separately once cancellation is threaded through draining.
    /// </summary>
    public static async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        Func<T> onDeadline,
        TimeSpan deadline,
        CancellationToken ct)
    {
        using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer runs on the linked source only, so the deadline firing never cancels the
        // caller's token and the filter below can tell the two apart.
        bounded.CancelAfter(deadline);
        // The operation runs on a pool thread and sees the bounded token, so it may observe the
        // deadline and throw; if it does not, the wait below still ends at the deadline and the
        // work runs on detached, its fault observed.
        CancellationToken token = bounded.Token;
        Task<T> work = Task.Run(() => operation(token));
        _ = work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        try
        {
            return await work.WaitAsync(bounded.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (bounded.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Reached only when the deadline fired and the caller did not cancel; a caller
            // cancellation, or a cancellation the caller's token also carries, propagates as the
            // exception instead.
            return onDeadline();
        }
    }
}
