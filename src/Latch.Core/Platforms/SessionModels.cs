using System;
using System.Threading;

namespace Latch.Core.Platforms;

/// <summary>
/// Remote content identity. <see cref="ItemId"/> locates the item (or the
/// failure record that ensures it); <see cref="CTag"/>, <see cref="Size"/> and
/// <see cref="LastModified"/> snapshot its content at the moment it was
/// established. Without the content fields an identity is a bare locator —
/// it says <i>where</i> the file is, not <i>which version</i> — and every
/// content decision that keys off it degrades silently.
/// </summary>
/// <remarks>
/// The content fields are optional (null) so identities minted by callers
/// that only know the item id ("does the remote file still exist?") keep
/// working; capture paths set all three together. Spaces uses CTag as its
/// GetItemAndETag binding for exactly this reason (CTag is the C3 content
/// tag), which is why equality elsewhere is deliberately ItemId-only while
/// the content-aware helpers below are explicit about what they compare.
/// </remarks>
public sealed record RemoteItemIdentity(
    string ItemId,
    string? CTag = null,
    long? Size = null,
    DateTimeOffset? LastModified = null)
{
    /// <summary>True when at least CTag or Size captured the content at this
    /// identity. Verifying an empty baseline would report "unchanged" while
    /// comparing nothing, so callers degrade to a coarser signal instead.</summary>
    public bool HasContentBaseline => CTag is not null || Size is not null;

    /// <summary>Same locator, different record — the left of "was updated to".</summary>
    public bool IsSameItemAs(RemoteItemIdentity? other) =>
        other is not null && string.Equals(ItemId, other.ItemId, StringComparison.Ordinal);

    /// <summary>
    /// Content drift between two identities of the same item. CTag moves on
    /// every content change and its absence (absent Sets) falls back to Size;
    /// LastModified is deliberately ignored — it moves on metadata-only
    /// touches. False when either side lacks a baseline (see
    /// <see cref="HasContentBaseline"/>), because null != "changed".
    /// </summary>
    public bool ContentDiffersFrom(RemoteItemIdentity? other)
    {
        // Both baselines are checked: an identity with no CTag and no Size compares nothing.
        if (other is null || !HasContentBaseline || !other.HasContentBaseline) return false;
        // Ordinal comparison treats two null CTags as equal, so Size alone decides then; e.g.
        // sizes 100 and 120 with no CTags differ.
        return !string.Equals(CTag, other.CTag, StringComparison.Ordinal)
            || Size != other.Size;
    }
}

/// <summary>
/// Identity is set only on success and Reason only on failure; the factories below keep those
/// pairings, while the positional constructor does not enforce them.
/// </summary>
public sealed record AcquireResult(
    bool Succeeded,
    RemoteItemIdentity? Identity = null,
    AcquireFailureReason? Reason = null,
    string? Detail = null)
{
    public static AcquireResult Ok(RemoteItemIdentity identity) =>
        new(true, Identity: identity);

    /// <summary>
    /// Detail is free text for the refusal; Reason is what callers branch on.
    /// </summary>
    public static AcquireResult Fail(AcquireFailureReason reason, string? detail = null) =>
        new(false, Reason: reason, Detail: detail);
}

/// <summary>
/// Default router: every owner is the same account, so every owner gets the
/// same platform. SharePointAgent unchanged.
/// </summary>
public sealed class SingleUserPlatformRouter : ISyncPlatformRouter
{
    private readonly ISyncPlatform _platform;
    public SingleUserPlatformRouter(ISyncPlatform platform) => _platform = platform;
    /// <summary>
    /// ownerSid is ignored, so every caller shares one platform instance and whatever state it
    /// holds.
    /// </summary>
    public ISyncPlatform For(string ownerSid) => _platform;
}

/// <summary>
/// Counts consecutive platform failures so a session can mark its backing
/// handle Degraded after a threshold.
/// </summary>
public sealed class PlatformFailureTracker
{
    private readonly int _threshold;
    /// <summary>
    /// Guarded by _gate for reads as well as writes so ConsecutiveFailures never returns a torn or
    /// stale count across threads.
    /// </summary>
    private int _consecutive;
    private readonly Lock _gate = new();

    public PlatformFailureTracker(int threshold = 5)
    {
        // Below 1 the streak could never exceed the count (empty streaks no
        // longer count), or would trip on the first
        // successful save. The default is 5.
        if (threshold < 1)
            throw new ArgumentOutOfRangeException(nameof(threshold), "a threshold below 1 would trip on the first success");
        _threshold = threshold;
    }

    public int ConsecutiveFailures
    {
        get { using (_gate.EnterScope()) return _consecutive; }
    }

    public void RecordSuccess()
    {
        // A single success clears the whole streak, so failures must be consecutive to trip the
        // threshold.
        using (_gate.EnterScope()) _consecutive = 0;
    }

    /// <summary>Returns true exactly once when the threshold is crossed.</summary>
    public bool RecordFailure()
    {
        using (_gate.EnterScope())
        {
            // Keeps counting past the threshold, so with threshold 5 the sixth and later failures
            // return false; only a success re-arms the signal.
            _consecutive++;
            // Equality rather than >= is what makes this fire exactly once per streak.
            return _consecutive == _threshold;
        }
    }
}
