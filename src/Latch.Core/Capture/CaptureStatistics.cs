namespace Latch.Core.Capture;

/// <summary>
/// Running counters a driver can supply, read by diagnostics.
/// </summary>
/// <param name="EventsSeen">Filesystem events examined.</param>
/// <param name="EventsEmitted">Events relayed to the Core.</param>
/// <param name="PathsUnresolved">Write-bearing events whose path could not be resolved —
/// non-zero means paths are going missing and attribution may be wrong.</param>
/// <param name="EventsLost">Events the driver reports it missed.</param>
/// <param name="FileObjectsTracked">Open file objects the driver is tracking. In this driver the
/// map holds one entry per open <i>handle</i> — <c>FILE_OBJECT</c> is <c>IRP.FileObject</c> and
/// the pool tag is handle-tracking — so a file opened twice is two objects. Working capacity,
/// not a live-handle count.</param>
/// <param name="FileObjectEvictions">File objects retired without a cleanup — concurrency or table
/// pressure. <c>PathSource.None</c> events in flight are uncorrected while this climbs.</param>
/// <param name="FileObjectsSkipped">Opens not tracked — buffered (paging) granularity limit.
/// <c>PathSource.None</c> events in flight are uncorrected while this climbs.</param>
/// <param name="RecycledProcessIds">Process lookups that returned a process <i>more than two seconds</i>
/// younger than the event — process ids were recycled while Core held an entry.</param>
/// <param name="CrossUserObjectLookups">Cleanups where the open was a loopback share recorded by
/// another user's process, so the map entry was never trusted.</param>
/// <param name="StartedAfterEvent">Lookups where the process start time postdated the event by
/// <i>any</i> amount — includes the ~100ms CURDIR-empty mount race. A floor, not a failure count.</param>
/// <param name="StartedAfterWithinTolerance">Lookups where the start time postdated the event
/// within two seconds — the mount-ordering race signature.</param>
/// <param name="WorstStartedAfterMs">Largest start-after-event gap, in milliseconds, ever
/// observed — tuning data for whether the tolerance window holds.</param>
/// <param name="ProcessIdsPinned">Process ids held by an identity pin — held open, so Windows
/// does not recycle the id while the cache trusts it. Pins that fail to open count as
/// <see cref="UnpinnedProcessLookups"/> instead; the cache still works, it just no longer
/// guarantees identity across its lifetime.</param>
/// <param name="UnpinnedProcessLookups">Process-identity lookups that could not pin the process
/// (access denied, or already gone) and fell back to the exit-time staleness test. Non-zero is
/// degraded confidence, not failure — the fallback still protects within the tolerance window.</param>
/// <param name="EventsOutOfOrder">Events stamped earlier than one already relayed. Informational
/// only — the callback timer fires before the ETW session appends pending buffers, so a small
/// tail arrives late by design. Events are consumed in arrival order and every timestamp is
/// captured at kernel creation, so payload order and sequence order stay correct regardless.</param>
/// <param name="WorstOutOfOrderMs">Worst out-of-order skew observed, in milliseconds. Tuning data —
/// is <c>SystemTimeToFileTime</c> stamping, and does the backlog tail look like the session's
/// flush cadence?</param>
/// <param name="UnnamedCreates">Create events whose filename produced no path at all — the
/// unnamed <c>\\$Extend\\PhysicalDrive0</c> attachment Windows makes when it mounts a removable
/// filesystem volume. Normal mount housekeeping, not a lock-synthesis miss; tracked separately
/// from <see cref="PathsUnresolved"/> so that log's signal stays clean.</param>
/// <param name="LateCreates">Creates tracked only on cleanup — arrived with <c>CREATE_OPTIONS==0</c>
/// and a real file. Always missed by synthesis: opens by path with no rights and deletes. Non-zero
/// here is expected traffic, not a fault.</param>
/// <param name="LookupsBeforeCreate">File-object lookups that found nothing because the object
/// was created after the event — the <see cref="LateCreates"/> mechanism being hit. A floor.</param>
/// <param name="ServiceIdentityLookups">Process lookups for work done by a system service on a
/// user's behalf. The process is genuinely SYSTEM; the user was resolved from the command line.
/// Context, not a fault — these are expected.</param>
public sealed record CaptureStatistics(
    long EventsSeen,
    long EventsEmitted,
    long PathsUnresolved,
    long EventsLost,
    int FileObjectsTracked,
    long FileObjectEvictions = 0,
    long FileObjectsSkipped = 0,
    long RecycledProcessIds = 0,
    long CrossUserObjectLookups = 0,
    long StartedAfterEvent = 0,
    long StartedAfterWithinTolerance = 0,
    long WorstStartedAfterMs = 0,
    int ProcessIdsPinned = 0,
    long UnpinnedProcessLookups = 0,
    long EventsOutOfOrder = 0,
    long WorstOutOfOrderMs = 0,
    long UnnamedCreates = 0,
    long LateCreates = 0,
    long LookupsBeforeCreate = 0,
    long ServiceIdentityLookups = 0);
