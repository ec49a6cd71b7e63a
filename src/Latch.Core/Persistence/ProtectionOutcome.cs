namespace Latch.Core.Persistence;

/// <summary>
/// Each completed episode ends in exactly one of these. Discarded means no write was seen, while
/// CheckedIn requires a write.
/// </summary>
public enum ProtectionOutcome
{
    /// <summary>Someone wrote the file and relinquished the lock.</summary>
    CheckedIn,

    /// <summary>The lock was relinquished with no write ever seen on the file.</summary>
    Discarded,

    /// <summary>
    /// The lock ended because something else held the file open — handle reclaimed, or
    /// the file object re-created.
    /// </summary>
    CheckOutLost,
}
