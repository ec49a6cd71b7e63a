namespace Latch.Core.Discovery;

/// <summary>
/// A known sync root whose owner differs between two discoveries.
/// </summary>
public sealed record SyncRootOwnerChange(
    string LocalPath,
    string? Before,
    string? After);

/// <summary>
/// What one <see cref="SyncRootWatcher.Refresh"/> changed.
/// </summary>
public sealed record SyncRootRefreshResult(
    SyncRootRefreshOutcome Outcome,
    IReadOnlyList<SyncRoot> Added,
    IReadOnlyList<SyncRoot> Removed,
    IReadOnlyList<SyncRoot> AwaitingConfirmation,
    IReadOnlyList<SyncRootOwnerChange> OwnerChanges)
{
    /// <summary>
    /// Every list is empty, so a caller can enumerate the result without a null check whatever the
    /// outcome.
    /// </summary>
    internal static SyncRootRefreshResult None(SyncRootRefreshOutcome outcome) =>
        new(outcome, [], [], [], []);
}

/// <summary>
/// One coherent (roots, owner paths) view of the machine's sync roots. Whoever holds it
/// needs no lock: the two collections are produced and assigned together.
/// </summary>
public sealed record SyncRootSet(
    IReadOnlyList<SyncRoot> Roots,
    IReadOnlyCollection<string> Paths)
{
    public static readonly SyncRootSet Empty = new([], []);

    /// <summary>
    /// Paths is built from the same list in the same call, so the two collections never disagree.
    /// </summary>
    internal static SyncRootSet From(IReadOnlyList<SyncRoot> roots) =>
        new(roots, [.. roots.Select(r => r.LocalPath)]);
}

/// <summary>
/// Rediscovers the machine's sync roots at most once per interval. A known root is only
/// dropped after it has been missing from several discoveries in a row, and a discovery
/// that returns nothing while roots are known is not taken as "every root is gone".
/// </summary>
public sealed class SyncRootWatcher
{
    /// <summary>
    /// With one-minute discoveries a root must be absent about three minutes before it is reported
    /// removed.
    /// </summary>
    public const int DefaultMissesBeforeDrop = 3;

    private static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(1);

    private readonly Func<IReadOnlyCollection<SyncRoot>> _discover;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _interval;
    private readonly int _missesBeforeDrop;
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed case-insensitively to match Windows paths, so "C:\Sync" and "c:\sync" share one miss
    /// count.
    /// </summary>
    private readonly Dictionary<string, int> _misses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced whole, never mutated, so readers of Current see either the old set or the new one.
    /// </summary>
    private volatile SyncRootSet _current = SyncRootSet.Empty;
    /// <summary>
    /// MinValue makes the first Refresh due at once.
    /// </summary>
    private DateTimeOffset _lastDiscovery = DateTimeOffset.MinValue;

    public SyncRootWatcher(
        Func<IReadOnlyCollection<SyncRoot>> discover,
        TimeProvider? clock = null,
        TimeSpan? interval = null,
        int? missesBeforeDrop = null)
    {
        _discover = discover;
        _clock = clock ?? TimeProvider.System;
        _interval = interval ?? DefaultInterval;
        _missesBeforeDrop = missesBeforeDrop ?? DefaultMissesBeforeDrop;
    }

    public SyncRootSet Current => _current;

    public long Discoveries { get; private set; }

    public long DiscoveriesReturningNothing { get; private set; }

    public long DiscoveryFailures { get; private set; }

    /// <summary>Makes the next <see cref="Refresh"/> due, whatever the interval.</summary>
    public void Invalidate()
    {
        using (_gate.EnterScope())
        {
            _lastDiscovery = DateTimeOffset.MinValue;
        }
    }

    public SyncRootRefreshResult Refresh(bool force = false)
    {
        using (_gate.EnterScope())
        {
            // The due check and the timestamp update share one lock, so two concurrent callers
            // cannot both start a discovery.
            if (!force && _clock.GetUtcNow() - _lastDiscovery < _interval)
                return SyncRootRefreshResult.None(SyncRootRefreshOutcome.NotDue);

            // Stamped before discovery runs, so a failed or slow discovery still waits a full
            // interval before the next one.
            _lastDiscovery = _clock.GetUtcNow();
            Discoveries++;
        }

        // Discovery runs outside the lock: it may be slow, and readers only need _current.
        IReadOnlyCollection<SyncRoot> discovered;
        try
        {
            discovered = _discover();
        }
        catch (Exception)
        {
            // The counter is written under the lock because the caller may be on any thread.
            using (_gate.EnterScope())
            {
                DiscoveryFailures++;
            }

            return SyncRootRefreshResult.None(SyncRootRefreshOutcome.Failed);
        }

        using (_gate.EnterScope())
        {
            // Apply runs under the lock since it reads and writes _misses and _current together.
            return Apply(discovered);
        }
    }

    private SyncRootRefreshResult Apply(IReadOnlyCollection<SyncRoot> discovered)
    {
        // An empty result with roots already known is treated as a glitch; nothing is counted as
        // missed and the set stays as it was.
        if (discovered.Count == 0 && _current.Roots.Count > 0)
        {
            DiscoveriesReturningNothing++;
            return SyncRootRefreshResult.None(SyncRootRefreshOutcome.DiscoveredNothing);
        }

        var byPath = new Dictionary<string, SyncRoot>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in discovered)
            byPath[root.LocalPath] = root;

        var added = new List<SyncRoot>();
        var removed = new List<SyncRoot>();
        var awaiting = new List<SyncRoot>();
        var ownerChanges = new List<SyncRootOwnerChange>();
        var next = new List<SyncRoot>();

        foreach (var known in _current.Roots)
        {
            if (byPath.TryGetValue(known.LocalPath, out var found))
            {
                // Two providers may share a path; each known root keeps the record of its own
                // provider where discovery still has one.
                found = discovered.FirstOrDefault(r => string.Equals(r.LocalPath, known.LocalPath, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.ProviderId, known.ProviderId, StringComparison.Ordinal)) ?? found;
                // Seeing a root again resets its miss count, so only consecutive misses lead to a
                // drop.
                _misses.Remove(known.LocalPath);
                if (!string.Equals(known.OwnerSid, found.OwnerSid, StringComparison.OrdinalIgnoreCase))
                    ownerChanges.Add(new SyncRootOwnerChange(known.LocalPath, known.OwnerSid, found.OwnerSid));

                // The newly discovered record replaces the known one, which carries the new owner.
                next.Add(found);
                continue;
            }

            var misses = _misses.TryGetValue(known.LocalPath, out var previous) ? previous + 1 : 1;
            // With a limit of 1 or less a root is dropped on its first miss.
            if (misses >= _missesBeforeDrop)
            {
                _misses.Remove(known.LocalPath);
                removed.Add(known);
            }
            else
            {
                // Missing, but not yet long enough to drop: keep it until it is confirmed gone.
                _misses[known.LocalPath] = misses;
                awaiting.Add(known);
                next.Add(known);
            }
        }

        // Built from the roots known before this pass, so a root kept while awaiting is not
        // reported as added.
        var knownPaths = new HashSet<string>(
            _current.Roots.Select(r => r.LocalPath),
            StringComparer.OrdinalIgnoreCase);
        foreach (var root in discovered)
        {
            if (!knownPaths.Contains(root.LocalPath))
            {
                added.Add(root);
                next.Add(root);
            }
        }

        // A root that is only awaiting does not count as a change, so _current is republished only
        // when something visible moved.
        var changed = added.Count > 0 || removed.Count > 0 || ownerChanges.Count > 0;
        if (changed)
            _current = SyncRootSet.From(next);

        return new SyncRootRefreshResult(
            changed ? SyncRootRefreshOutcome.Changed : SyncRootRefreshOutcome.Unchanged,
            added,
            removed,
            awaiting,
            ownerChanges);
    }
}
