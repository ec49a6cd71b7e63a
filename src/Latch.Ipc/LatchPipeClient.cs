using System.IO.Pipes;
using System.Security.Principal;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Latch.Ipc;

/// <summary>
/// Client side of the GUI↔service pipe. Connects to <see cref="LatchPipe.PipeName"/>, keeps the
/// channel up (reconnect-forever), surfaces inbound messages via <c>onMessage</c>, and funnels GUI
/// commands out through <see cref="SendAsync"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LatchPipeClient : IAsyncDisposable
{
    private readonly Func<ServiceMessage, Task> _onMessage;
    private readonly ILogger<LatchPipeClient> _log;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private NamedPipeClientStream? _stream;

    public LatchPipeClient(Func<ServiceMessage, Task> onMessage, ILogger<LatchPipeClient>? log = null)
    {
        _onMessage = onMessage;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<LatchPipeClient>.Instance;
    }

    public bool IsConnected => _stream?.IsConnected ?? false;

    /// <summary>Fires true/false as the channel comes up and down.</summary>
    public event Action<bool>? ConnectionChanged;

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var stream = new NamedPipeClientStream(
                    ".", LatchPipe.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
                    TokenImpersonationLevel.Impersonation);

                // Waits until the server accepts or ct is cancelled; cancellation exits through
                // the OperationCanceledException handler.
                await stream.ConnectAsync(ct).ConfigureAwait(false);
                // Published only after connecting, so SendAsync never writes to an unconnected
                // stream.
                _stream = stream;
                ConnectionChanged?.Invoke(true);
                // Disposes the pipe on every exit from this iteration, including when the read
                // loop ends normally.
                using var streamScope = stream;

                // Announce ourselves so the service immediately pushes the live status.
                _ = SendAsync(new RequestStatus(), ct);

                await foreach (var message in LatchPipe.ReadMessagesAsync<ServiceMessage>(stream, ct)
                                                       .ConfigureAwait(false))
                {
                    // Awaited one at a time, so a slow handler delays reading and messages arrive
                    // in order.
                    await _onMessage(message).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Stopping is the only way out of the loop; every other listed failure retries.
                break;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                // Service not running, or still starting up. Fall through and retry.
            }
            finally
            {
                // Cleared before reconnecting so concurrent sends drop instead of hitting the
                // disposed stream.
                _stream = null;
                ConnectionChanged?.Invoke(false);
            }

            // Also reached when the service closes the pipe cleanly; throws on cancellation,
            // ending RunAsync.
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a command if the channel is up, otherwise drops it.
    /// </summary>
    public async Task SendAsync(TrayCommand command, CancellationToken ct = default)
    {
        // Snapshot, since RunAsync may swap or clear the field during this call.
        var stream = _stream;
        if (stream is null || !stream.IsConnected)
        {
            _log.LogWarning("Dropped {Command}: not connected to the service", command.GetType().Name);
            return;
        }

        // Serializes writers so two commands' bytes never interleave on the pipe.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await LatchPipe.WriteMessageAsync(stream, command, ct).ConfigureAwait(false);
            _log.LogDebug("Sent {Command}", command.GetType().Name);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _log.LogWarning(ex, "Failed to send {Command}; the reconnect loop will retry", command.GetType().Name);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        _stream?.Dispose();
        _writeLock.Dispose();
        return ValueTask.CompletedTask;
    }
}
