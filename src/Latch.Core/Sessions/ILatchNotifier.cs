/*
 * Sends notifications and lock offers asynchronously, with each call taking a cancellation token.
 */
namespace Latch.Core.Sessions;

public interface ILatchNotifier
{
    Task NotifyAsync(LatchNotification notification, CancellationToken ct);
    Task OfferLockAsync(LockOffer offer, CancellationToken ct);
}
