namespace Latch.Core.Licensing;

/// <summary>What to say about locking, given the last answer.</summary>
public sealed record LicenceDecision(bool MayTakeNewLocks, LicenceVerdict Verdict, string Reason);

/// <summary>
/// The decision rule, as pure functions of a cached answer and a clock, so what the client says
/// about licensing -- and when it stops answering either way -- is testable without a network or a
/// process to kill and restart.
/// </summary>
/// <remarks>
/// <b>Grace is measured from the last answer, never from launch.</b> A client that forgot when it
/// last heard from the licence service on every restart would disarm itself by being restarted.
/// </remarks>
public static class LicencePolicy
{
    /// <summary>How long a previously good answer stands on its own across failed asks: fourteen days.</summary>
    public static readonly TimeSpan DefaultGraceWindow = TimeSpan.FromDays(14);

    /// <summary>
    /// How long after an answer Latch asks again. Short, because the parts of an answer that can
    /// turn bad with no event on any client -- a subscription lapsing, a trial ending -- should not
    /// outlive its welcome by much.
    /// </summary>
    public static readonly TimeSpan RevalidateEvery = TimeSpan.FromHours(12);

    /// <summary>How far past an edge the next ask is scheduled, so it lands after the edge has passed.</summary>
    public static readonly TimeSpan ReviewSlack = TimeSpan.FromSeconds(2);

    /// <summary>The shortest wait <see cref="NextReview"/> will ever return.</summary>
    public static readonly TimeSpan MinimumReview = TimeSpan.FromSeconds(5);

    /// <summary>Stale enough to ask about again?</summary>
    public static bool ShouldRevalidate(LicenceCheck? last, DateTimeOffset now) =>
        last is null || now - last.CheckedAt >= RevalidateEvery;

    /// <summary>
    /// How long the client should wait before it asks again -- the regular cadence, or sooner if
    /// the answer it has in hand is about to expire.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The edges watched are the entitlement's end date, the point the answer becomes stale, and
    /// the end of the grace window: each is a moment the verdict can change with no event on the
    /// client, so the next ask is brought forward to just after the nearest one still ahead.
    /// </para>
    /// <para>
    /// <see cref="ReviewSlack"/> past each edge, not the edge itself, so the ask lands after the
    /// edge has passed; and never sooner than <see cref="MinimumReview"/>.
    /// </para>
    /// </remarks>
    public static TimeSpan NextReview(LicenceCheck? last, DateTimeOffset now, TimeSpan regular,
        TimeSpan? graceWindow = null)
    {
        // With no answer there is no edge to watch. The ask itself is gated by ShouldRevalidate,
        // which is always due for null.
        if (last is null)
        {
            return regular;
        }

        var window = graceWindow ?? DefaultGraceWindow;
        var graceExpiresAt = last.CheckedAt + window;

        var next = now + regular;

        // Each edge must be strictly ahead of now and must beat the current best. Example: checked
        // at 09:00, with now 10:00 and regular 24h, gives stale at 21:00, so the wait is
        // 11h00m02s.
        foreach (var watched in new[] { last.Entitlement?.ExpiresAt, last.CheckedAt + RevalidateEvery, graceExpiresAt })
        {
            if (watched is not { } edge || edge <= now || edge + ReviewSlack >= next) continue;

            next = edge + ReviewSlack;
        }

        var interval = next - now;

        // This floor stops an edge that has just passed from giving a zero or negative wait and a
        // busy loop.
        return interval < MinimumReview
            ? MinimumReview
            : interval;
    }

    /// <summary>How much longer the grace window runs, in whole days, or "less than a day" below one.</summary>
    public static string Remaining(TimeSpan left)
    {
        // An already-negative span also lands here, so an overrun reads "less than a day".
        if (left.TotalDays < 1) return "less than a day more";

        // Truncates: 13.9 days reads as "another 13 days".
        var days = (int)left.TotalDays;

        return days == 1 ? "another day" : $"another {days} days";
    }

    /// <summary>
    /// What Latch may do, given everything it knows about this user.
    /// </summary>
    public static LicenceDecision Decide(LicenceCheck? last, DateTimeOffset now,
        TimeSpan? graceWindow = null)
    {
        var window = graceWindow ?? DefaultGraceWindow;

        if (last is null)
        {
            return new LicenceDecision(MayTakeNewLocks: false, LicenceVerdict.NeverChecked,
                "Latch has not been able to reach the licence service, and has no licence cached for " +
                "this user. No files will be locked.");
        }

        if (last.Entitlement is null)
        {
            return new LicenceDecision(MayTakeNewLocks: false, LicenceVerdict.Refused,
                $"This user has no Latch licence{Suffix(last.Detail)}. Files already checked out will " +
                "still be checked in; no new ones will be locked.");
        }

        // Checked before the grace window, so an ended subscription refuses even while the answer
        // is fresh.
        if (!last.Entitlement.IsCurrentAt(now))
        {
            var noun = last.Entitlement.IsTrial ? "trial" : "subscription";
            return new LicenceDecision(MayTakeNewLocks: false, LicenceVerdict.Expired,
                $"This user's Latch {noun} ended on {last.Entitlement.ExpiresAt:yyyy-MM-dd}. " +
                "Files already checked out will still be checked in; no new ones will be locked.");
        }

        var sinceAnswer = now - last.CheckedAt;

        // Strictly greater than: at exactly 14 days the client is still in grace.
        if (sinceAnswer > window)
        {
            return new LicenceDecision(MayTakeNewLocks: false, LicenceVerdict.GraceExpired,
                $"Latch last confirmed this user's licence on {last.CheckedAt:yyyy-MM-dd} and has " +
                $"not been able to reach the licence service since. After {window.TotalDays:0} days " +
                "it stops taking new locks. Check outbound access to the licence service.");
        }

        // Grace starts at 12h, when an ask is due. A stale answer is reported as unreachable even
        // if the timer simply has not fired yet.
        if (sinceAnswer >= RevalidateEvery)
        {
            // Example: 13 days 6h since the answer leaves 18h, which reads "less than a day more".
            var left = window - sinceAnswer;

            return new LicenceDecision(MayTakeNewLocks: true, LicenceVerdict.Grace,
                $"Latch cannot currently reach the licence service; it is running on the answer " +
                $"it had on {last.CheckedAt:yyyy-MM-dd} and will keep locking files for {Remaining(left)}.");
        }

        var until = last.Entitlement.ExpiresAt is { } at ? $", valid until {at:yyyy-MM-dd}" : string.Empty;

        return new LicenceDecision(MayTakeNewLocks: true, LicenceVerdict.Licensed,
            $"Licensed ({last.Entitlement.Kind}){until}.");
    }

    private static string Suffix(string? detail) =>
        string.IsNullOrWhiteSpace(detail) ? string.Empty : $" ({detail})";
}
