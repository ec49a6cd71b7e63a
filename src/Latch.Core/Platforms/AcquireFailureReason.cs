/*
 * Enumerates the causes an acquire attempt against a sync platform can report.
 */
namespace Latch.Core.Platforms;

public enum AcquireFailureReason
{
    AlreadyLockedByOther,
    RequiredCheckoutLibrary,
    NotPermitted,
    ItemNotFound,
    TransportOrUnknown,
}
