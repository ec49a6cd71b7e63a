using Latch.Core.Sessions;
using Latch.Ipc;

namespace Latch.Service;

/// <summary>
/// <see cref="ILatchNotifier"/> that turns a session-layer notification or lock offer into
/// an IPC message sent to the owning user through the pipe server.
/// </summary>
public sealed class PipeNotifier : ILatchNotifier
{
    private readonly LatchPipeServer _pipe;

    public PipeNotifier(LatchPipeServer pipe) => _pipe = pipe;

    /// <summary>
    /// Routing uses the notification's OwnerSid, so only the owning user's session receives the
    /// message.
    /// </summary>
    public Task NotifyAsync(LatchNotification notification, CancellationToken ct)
        => _pipe.SendToUserAsync(notification.OwnerSid,
            new NotificationMessage(notification.Severity, notification.DocumentPath,
                                    notification.Title, notification.Message),
            ct);

    /// <summary>
    /// Lock offers are always sent with Retroactive set to true, while plain notifications carry no such
    /// flag; AllowRemember is passed through from the offer unchanged.
    /// </summary>
    public Task OfferLockAsync(LockOffer offer, CancellationToken ct)
        => _pipe.SendToUserAsync(offer.OwnerSid,
            new OfferPrompt(offer.DocumentPath, offer.ProcessName, offer.AllowRemember, Retroactive: true),
            ct);
}
