namespace Latch.Core.Persistence;

/// <summary>
/// A single number's-worth of the dashboard's history band: what Archive shows a user about the
/// write-backs Latch has been keeping for them — nothing raw, nothing sensitive, just
/// "your edits are safe" (protected/lost counts) and when the last one landed. "Protected" here
/// means the write-back either completed (<see cref="ProtectionOutcome.CheckedIn"/>) or was
/// deliberately abandoned because the other side was deleted/moved and a fresh copy exists
/// (<see cref="ProtectionOutcome.Discarded"/>) — in both cases the user's file was not lost.
/// <see cref="LostLast7Days"/> counts the gaps that are actually worth worrying about.
/// </summary>
public sealed record ProtectionSummary(
    int ProtectedToday,
    int ProtectedLast7Days,
    int LostLast7Days,
    DateTimeOffset? MostRecent,
    IReadOnlyList<ProtectionEvent> Recent)
{
    /// <summary>
    /// Shared instance with zero counts, no timestamp and an empty event list, so HasHistory is
    /// false and the dashboard hides the band.
    /// </summary>
    public static readonly ProtectionSummary Empty = new(0, 0, 0, null, Array.Empty<ProtectionEvent>());

    /// <summary>True if there's any write-back history to show — the dashboard hides the band otherwise.</summary>
    public bool HasHistory => Recent.Count > 0;
}

/// <summary>
/// A no-op <see cref="IProtectionHistory"/>, for tests that don't care about history — and the real
/// thing stand-in when the daemon couldn't open its database (see
/// <see cref="IProtectionHistory"/>'s note on degrading rather than blocking the lock flow).
/// </summary>
public sealed class NullProtectionHistory : IProtectionHistory
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NullProtectionHistory Instance = new();

    public Task InitialiseAsync(CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Discards the event; SummaryFor never reflects anything appended here.
    /// </summary>
    public Task AppendAsync(ProtectionEvent completed, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Returns the same empty summary for every owner, including unknown ones.
    /// </summary>
    public ProtectionSummary SummaryFor(string ownerSid) => ProtectionSummary.Empty;
}
