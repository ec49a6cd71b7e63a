using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Latch.Core.Ipc;
using Latch.Core.Platforms;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
namespace Latch.Ipc;
/// <summary>Operations the service may delegate to a user's agent.</summary>
public enum PlatformOperation
{
    /// <summary>Resolve a kind/value reference to an item.</summary>
    Resolve,
    /// <summary>Produce type-specific identity data (e.g. TOTP).</summary>
    GetIdentity,
    /// <summary>Record the GUI's answer to an <see cref="AcquireRequest"/>.</summary>
    Acquire,
    /// <summary>Check an item back in after use.</summary>
    ReleaseCheckIn,
    /// <summary>Release an item whose type the service has no adapter for.</summary>
    ReleaseDiscard
}
/// <summary>
/// Named-pipe host for the LocalSystem service. Trays connect per interactive user;
/// pipe security admits LocalSystem, Administrators, and Interactive callers.
/// Connections whose origin cannot be established are refused.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LatchPipeServer : IAsyncDisposable
{
    private const int MaxInstances = 64;
    /// <summary>
    /// How long the service waits for a tray/agent's reply before surfacing an
    /// error. Taken from <see cref="AgentRequestBound.ServiceWait"/> so the
    /// service and the tray share one bound.
    /// </summary>
    private static readonly TimeSpan PlatformRequestTimeout = AgentRequestBound.ServiceWait;
    /// <summary>
    /// How long a send may block on a socket that is not draining. Transport
    /// failure is the protocol's only failure path, so a peer that stops
    /// reading must surface as one — otherwise the command queued behind the
    /// send backs up until its acquire's own wait already expired.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// One admitted connection, the user it belongs to, and the lock that
    /// serialises writes to it.
    /// </summary>
    private sealed record Connection(
        string UserSid,
        NamedPipeServerStream Stream,
        SemaphoreSlim WriteLock);
    private readonly Func<string, TrayCommand, CancellationToken, Task> _onCommand;
    private readonly ILogger<LatchPipeServer> _log;
    private long _requestCounter;
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();
    /// <summary>Emitted with a user's SID when their last connection closes, so the daemon can sign their session out.</summary>
    public event Action<string>? UserDisconnected;
    /// <summary>SIDs currently holding an accepted connection.</summary>
    public IReadOnlyCollection<string> ConnectedUsers =>
        _connections.Keys.Select(c => c.UserSid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    private readonly ConcurrentDictionary<string, (string UserSid, TaskCompletionSource<PlatformResponse> Completion)> _pending = new();
    /// <param name="onCommand">
    /// Handles each inbound-routed command. The user's SID is supplied so
    /// policy can evaluate the correct action set: the pipe identity is kernel-
    /// established and cannot be forged by the tray.
    /// </param>
    /// <param name="log">Transport diagnostics: connection lifecycle, per-connection I/O failures, and dismissed listen errors. Defaults to a null logger so framing is testable without one.</param>
    public LatchPipeServer(Func<string, TrayCommand, CancellationToken, Task> onCommand, ILogger<LatchPipeServer>? log = null)
    {
        _onCommand = onCommand;
        _log = log ?? NullLogger<LatchPipeServer>.Instance;
    }
    /// <summary>
    /// Accepts tray and agent connections until cancelled. An error establishing
    /// one connection never ends the loop.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? stream = null;
            try
            {
                stream = CreateStream();
                await stream.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // Each connection is served without awaiting, so the loop returns to listening at
                // once; ServeAsync catches its own failures, so the discarded task never faults
                // unobserved.
                _ = ServeAsync(stream, ct);
                // Ownership of the stream has passed to ServeAsync; clearing it keeps the catch
                // blocks below from disposing a live connection.
                stream = null;
            }
            catch (OperationCanceledException) { stream?.Dispose(); break; }
            catch (Exception ex)
            {
                stream?.Dispose();
                _log.LogWarning(ex, "Failed to accept a tray connection; retrying");
                // The one-second pause stops a persistent creation error, such as all 64 instances
                // being in use, from spinning the loop; cancellation during the pause ends
                // RunAsync by throwing.
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }
        }
    }
    private async Task ServeAsync(NamedPipeServerStream stream, CancellationToken ct)
    {
        Connection? connection = null;
        try
        {
            // A null SID rejects the connection before it is added to the table, so such a caller
            // can neither send commands nor receive requests.
            var userSid = GetClientSid(stream);
            if (userSid is null)
            {
                _log.LogWarning("Rejected a tray connection whose identity could not be established");
                return;
            }
            connection = new Connection(userSid, stream, new SemaphoreSlim(1, 1));
            _connections[connection] = 0;
            _log.LogInformation("Tray connected for {Sid}", userSid);
            // Inbound messages may complete an operation that is synchronously
            // awaiting another inbound message on this same pipe (PIN entry,
            // consent). They are therefore dispatched independently, never
            // inline, so neither operation can block the other.
            await using var queue = new SerialCommandQueue<TrayCommand>(
                (command, token) => _onCommand(userSid, command, token), _log);
            await foreach (var message in LatchPipe.ReadMessagesAsync<TrayCommand>(stream, ct).ConfigureAwait(false))
            {
                // A resolution, identity, or item result is an answer, not a
                // request: route it to the waiting caller instead of queueing it.
                // Only the user the request was sent to may answer it.
                if (message is PlatformResponse response)
                {
                    // Checking the owner before removing keeps a response from another user from
                    // consuming a request it cannot answer; the rightful user's answer can still
                    // arrive.
                    if (_pending.TryGetValue(response.RequestId, out var pending)
                        && string.Equals(pending.UserSid, userSid, StringComparison.OrdinalIgnoreCase)
                        && ((ICollection<KeyValuePair<string, (string UserSid, TaskCompletionSource<PlatformResponse> Completion)>>)_pending).Remove(new KeyValuePair<string, (string UserSid, TaskCompletionSource<PlatformResponse> Completion)>(response.RequestId, pending)))
                        pending.Completion.TrySetResult(response);
                    else
                        _log.LogWarning("Ignored a response from {Sid} that matches none of its pending requests", userSid);
                    continue;
                }
                // Commands go through a serial queue, so one user's commands run in order without
                // blocking the read loop that delivers responses.
                if (!queue.Enqueue(message))
                    _log.LogWarning("Dropped {Command} for {Sid}: the connection is shutting down", message.GetType().Name, userSid);
            }
        }
        // A stream can fail well before its first byte: impersonation, SID
        // lookup, or the framing of the first message. None of those may end
        // the accept loop — every later tray connection depends on it.
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Tray connection ended");
        }
        finally
        {
            if (connection is not null)
            {
                // After Drop has already removed this connection, the removal here fails and the
                // disconnect was Drop's to report.
                var removed = _connections.TryRemove(connection, out _);
                // Disposing the lock here can race a SendAsync that already picked this
                // connection; that send then fails with ObjectDisposedException, which it
                // swallows.
                connection.WriteLock.Dispose();
                // Only the user's last connection ending is a session end.
                if (removed && !_connections.Keys.Any(c =>
                    string.Equals(c.UserSid, connection.UserSid, StringComparison.OrdinalIgnoreCase)))
                    UserDisconnected?.Invoke(connection.UserSid);
            }
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static NamedPipeServerStream CreateStream()
    {
#if NET
        // Off Windows the pipe is a Unix socket with no ACL to set; the peer's account is still
        // established by the kernel.
        if (!OperatingSystem.IsWindows())
        {
            var socket = new NamedPipeServerStream(LatchPipe.PipeName, PipeDirection.InOut, MaxInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 64 * 1024, 64 * 1024);
            // What the pipe's ACL grants interactive callers, the socket's mode grants every account.
            File.SetUnixFileMode(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + LatchPipe.PipeName),
                (UnixFileMode)0x1FF);
            return socket;
        }
        return NamedPipeServerStreamAcl.Create(
                    LatchPipe.PipeName,
                    PipeDirection.InOut,
                    MaxInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 64 * 1024,
                    outBufferSize: 64 * 1024,
                    CreateSecurity());
#else
        return new NamedPipeServerStream(LatchPipe.PipeName, PipeDirection.InOut, MaxInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 64 * 1024, 64 * 1024, CreateSecurity());
#endif
    }

    // Impersonation resolves the client identity the kernel established.
    private string? GetClientSid(NamedPipeServerStream stream)
    {
        try
        {
#if NET
            // Off Windows there is no SID: the peer's account name stands in for it.
            if (!OperatingSystem.IsWindows())
                return stream.GetImpersonationUserName();
#endif
            string? sid = null;
            // RunAsClient reverts the impersonation afterwards — no bookkeeping here.
            stream.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                // One impersonation, one capture of the client's SID.
                using var identity = WindowsIdentity.GetCurrent();
                sid = identity.User?.Value;
            }));
            return sid;
        }
        catch (Exception ex)
        {
            // The reject path must say why — a connection that piled up
            // without a trace is otherwise indistinguishable from one that was
            // never attempted.
            _log.LogWarning(ex, "Could not impersonate pipe client to establish its identity");
            return null;
        }
    }
    /// <summary>Pushes an unsolicited message to a user's connection.</summary>
    /// <remarks>
    /// Unbounded: fire-and-forget status messages never return over the pipe
    /// and are not issued on any timeout path.
    /// </remarks>
    public async Task SendToUserAsync(string userSid, ServiceMessage message, CancellationToken ct = default)
    {
        foreach (var connection in _connections.Keys)
        {
            if (string.Equals(connection.UserSid, userSid, StringComparison.OrdinalIgnoreCase))
                await SendAsync(connection, message, ct).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Sends a correlated request to a user's tray and agent and awaits its
    /// response. Returns <c>null</c> when none is connected, the send fails,
    /// or no response arrives within <see cref="PlatformRequestTimeout"/>.
    /// </summary>
    public async Task<PlatformResponse?> RequestAsync(string userSid, PlatformRequest request, CancellationToken ct = default)
    {
        // With several connections for one user, the request goes to whichever the dictionary
        // yields first; the others never see it.
        var connection = _connections.Keys.FirstOrDefault(c => string.Equals(c.UserSid, userSid, StringComparison.OrdinalIgnoreCase));
        if (connection is null) return null;
        // Continuations run asynchronously so that completing the result from the read loop never
        // runs the caller's code on that loop and stalls further reads.
        var completion = new TaskCompletionSource<PlatformResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before it is sent, so a reply that arrives before the send
        // returns still finds its waiter.
        _pending[request.RequestId] = (connection.UserSid, completion);
        try
        {
            await SendAsync(connection, request, ct).ConfigureAwait(false);
            // Link the timeout to the caller's token; the caller's token
            // remains the backstop.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(PlatformRequestTimeout);
            // A caller cancellation and the deadline both surface as OperationCanceledException
            // and both return null through the catch below.
            return await completion.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            _log.LogWarning("Agent for {Sid} did not answer {Operation} within {Timeout}", userSid, request.Operation, PlatformRequestTimeout);
            return null;
        }
        finally
        {
            // Removal runs on every path, including success and a failed send, so an unanswered id
            // never lingers in the table; a late answer then only logs a warning.
            _pending.TryRemove(request.RequestId, out _);
        }
    }
    /// <summary>Allocates a unique request correlation id.</summary>
    public string NextRequestId() => Interlocked.Increment(ref _requestCounter).ToString();
    // A send to a connection that closes mid-write, or that never drains, must
    // not unwind its caller. A timeout evicts the connection outright: its
    // departure is what lets the daemon release that user's items.
    private async Task SendAsync(Connection connection, ServiceMessage message, CancellationToken ct)
    {
        if (!connection.Stream.IsConnected) return;
        // NamedPipeServerStream is not safe for concurrent writes: the service
        // sends from sync server callbacks and the tray-loop worker alike.
        // SendTimeout bounds this one wait as well, so a send that cannot
        // start is abandoned — not merely a send that cannot finish. One
        // deadline across both waits keeps the documented bound a single
        // bound rather than SendTimeout per phase.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(SendTimeout);
        var acquired = false;
        try
        {
            await connection.WriteLock.WaitAsync(deadline.Token).ConfigureAwait(false);
            acquired = true;
            await LatchPipe.WriteMessageAsync(connection.Stream, message, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _log.LogDebug(ex, "Tray disconnected mid-send");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning("Tray for {Sid} did not accept a {Kind} within {Timeout}; treating it as gone", connection.UserSid, message.GetType().Name, SendTimeout);
            // Only the deadline firing reaches here, since the filter excludes the caller's own
            // cancellation, which instead propagates to the caller.
            Drop(connection);
        }
        finally
        {
            // Release only after a successful acquire; releasing a lock never taken would let two
            // writers interleave frames.
            // The read loop may have disposed the lock meanwhile; the send is over either way.
            if (acquired)
                try { connection.WriteLock.Release(); }
                catch (ObjectDisposedException) { }
        }
    }
    // Surfaces as a disconnect even when the read loop is wedged and never
    // unwinds on its own.
    private void Drop(Connection connection)
    {
        // TryRemove makes this idempotent with the read loop's cleanup: whichever side removes the
        // connection first raises the event, so a dropped connection does not also count as a
        // last-connection close there.
        if (!_connections.TryRemove(connection, out _)) return;
        try { connection.Stream.Dispose(); }
        catch (Exception) { }
        // Only the user's last connection ending is a session end, as in the read loop's cleanup.
        if (!_connections.Keys.Any(c =>
                string.Equals(c.UserSid, connection.UserSid, StringComparison.OrdinalIgnoreCase)))
            UserDisconnected?.Invoke(connection.UserSid);
    }
    private static PipeSecurity CreateSecurity()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // Interactive callers get read/write only, not FullControl, so they cannot change the
        // pipe's security or create server instances of it.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        return security;
    }
    /// <summary>Closes every connection and releases their resources.</summary>
    public async ValueTask DisposeAsync()
    {
        // Iterating the keys while removing is allowed by ConcurrentDictionary; disposal raises no
        // UserDisconnected for the closed connections.
        foreach (var connection in _connections.Keys)
        {
            _connections.TryRemove(connection, out _);
            await connection.Stream.DisposeAsync().ConfigureAwait(false);
            connection.WriteLock.Dispose();
        }
    }

}
