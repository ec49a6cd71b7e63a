using System;
using Latch.Core.Sessions;

namespace Latch.Core.Persistence;

/// <summary>
/// One lock-holding session ended.
/// Observability only: the Files-vs-Office trial's scorecard is counted from
/// this record (was the session covered at all, and for how long), sourced
/// from the agent that owns the files rather than inferred from client-side
/// log greps. Best effort -- a missed record is a telemetry gap, never a
/// protection one.
/// </summary>
/// <remarks>
/// Recorded per Release. A Recover whose file is still open records a second
/// session later; correlate by OwnerSid + DocumentPath + AcquiredAt when they
/// need to be told apart.
/// </remarks>
public sealed record ProtectionEvent(
    string OwnerSid,
    string DocumentPath,
    ProtectionOutcome Outcome,
    LockOrigin Origin,
    DateTimeOffset AcquiredAt,
    DateTimeOffset ReleasedAt,
    string ProcessName)
{
    /// <summary>
    /// Discarded still counts: the session was covered for part of its life, which is what
    /// the scorecard measures.
    /// </summary>
    public bool WasProtected => Outcome is ProtectionOutcome.CheckedIn or ProtectionOutcome.Discarded;
}
