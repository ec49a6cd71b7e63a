namespace Latch.Core.Capture;

/// <summary>
/// One consultation of a cache: the identity and the pin holding it, acquired together.
/// </summary>
public readonly record struct PinnedIdentity<T>(T Identity, IIdentityPin Pin);

/// <summary>
/// Identity introspection owned by capture — process start times, principals — the things
/// the attribution cache below needs, injected so the cache depends on capture rather than
/// the other way round.
/// </summary>
/// <param name="resolve">Yields the identity, plus a pin holding it when capture could obtain
/// one. The pin, when returned, keeps the process object alive for as long as it is held — the
/// OS cannot recycle the id while the cache holds it. When pinning fails the entry is trusted
/// only for <see cref="UnpinnedMaxAge"/>, and the miss is counted.</param>
public sealed class PinnedIdentityCache<T>(Func<int, PinnedIdentity<T>> resolve, TimeProvider? clock = null) : IDisposable
{
    /// <summary>
    /// Keyed by process id. Every read and write of this dictionary happens under _gate, so Get,
    /// Sweep, the counters and Dispose never see it mid-update.
    /// </summary>
    private readonly Dictionary<int, Entry> _entries = new();
    private readonly Func<int, PinnedIdentity<T>> _resolve = resolve;
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly object _gate = new();
    /// <summary>
    /// Seeded at construction so the first sweep waits a full SweepInterval rather than running on
    /// the first Get.
    /// </summary>
    private DateTimeOffset _lastSweep = (clock ?? TimeProvider.System).GetUtcNow();
    private long _resolutions;
    private long _unpinned;
    private bool _disposed;

    /// <summary>How long an entry with a live pin is trusted before it is re-resolved.</summary>
    public static readonly TimeSpan PinnedMaxAge = TimeSpan.FromMinutes(1);

    /// <summary>An entry we could not pin is re-resolved after this — the pin-less fallback.</summary>
    public static readonly TimeSpan UnpinnedMaxAge = TimeSpan.FromSeconds(1);

    /// <summary>An entry whose pin has observed the process has exited lingers this long, so a
    /// write still completing against a just-closed file finds the answer it needs.</summary>
    public static readonly TimeSpan EndedGrace = TimeSpan.FromSeconds(10);

    /// <summary>How often the dictionary is swept for ended entries.</summary>
    public static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);

    /// <summary>Returns the identity trusted for <paramref name="id"/>, resolving it when the
    /// entry is unseen, unpinned-and-stale, or belongs to an ended pin past its grace.</summary>
    /// <remarks>
    /// A pin's <see cref="IIdentityPin.HasEnded"/> answer is observed — recorded as the first time
    /// the process is seen ended — and the entry is only invalidated once that observation is
    /// older than <see cref="EndedGrace"/>. The grace is the whole point: the close event that
    /// triggers the relay arrives while the app is still mid-flush, and a write completing after
    /// that instant must still resolve to the app that wrote it rather than Core attributing it
    /// to itself. Observed time rather than the ETW event's, deliberately — placeholder events
    /// carry 1601-01-01 and the trailing write can postdate the triggering close by seconds.
    /// </remarks>
    public T Get(int id)
    {
        // One lock covers lookup and sweep, so a resolve cannot race a sweep that is disposing the
        // same entry's pin. The resolve callback runs inside this lock, so a slow resolve delays
        // every caller.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var now = _clock.GetUtcNow();
            // Lookup runs before the sweep, so an entry the sweep is about to drop can still
            // answer this call.
            var value = Lookup(id, now);

            // Sweep on a coarse cadence, not on every consultation — the read path is hot.
            if (now - _lastSweep >= SweepInterval)
                Sweep(now);
            return value;
        }
    }

    private T Lookup(int id, DateTimeOffset now)
    {
        // A missing id leaves have null, and that counts as untrusted, so it falls through to a
        // resolve.
        _entries.TryGetValue(id, out var have);

        if (have is not null && IsTrusted(have, now))
            return have.Identity;

        // Any exception from the resolver propagates with the old entry and its pin left in place
        // and the counters unchanged.
        var resolved = _resolve(id);
        _resolutions++;
        if (resolved.Pin is null)
            _unpinned++;
        // The new entry replaces the old one before the old pin is disposed, so no dictionary
        // entry ever holds a disposed pin. Its At is this call's time, which restarts the trust
        // window.
        _entries[id] = new Entry(resolved.Identity, resolved.Pin, now);

        // The superseded entry's pin, if any, is released here rather than left to the sweeper:
        // a refreshed entry must not leak the pin it had already consulted.
        have?.Pin?.Dispose();
        return resolved.Identity;
    }

    /// <summary>
    /// Whether an entry is still trustworthy at <paramref name="now"/>.
    /// A pinned entry is trusted for <see cref="PinnedMaxAge"/>, an unpinned one only for
    /// <see cref="UnpinnedMaxAge"/>.
    /// </summary>
    private static bool IsTrusted(Entry e, DateTimeOffset now) =>
        now - e.At < (e.Pin is null ? UnpinnedMaxAge : PinnedMaxAge);

    /// <summary>Drops entries past their window, and pinned entries whose ended observation has aged out.</summary>
    private void Sweep(DateTimeOffset now)
    {
        _lastSweep = now;
        List<int>? drop = null;
        foreach (var (id, e) in _entries)
        {
            // An entry past its window is dropped even if it would otherwise be in its ended
            // grace. An unpinned entry ages out after one second, for example.
            if (!IsTrusted(e, now))
            {
                (drop ??= []).Add(id);
                continue;
            }

            // A live pin whose process has ended is no longer corroborating identity against an
            // open object — but the entry is not removed at once. The app's final write lands
            // after the triggering close, and the relay deliberately defers lock synthesis for
            // such a file precisely so the write resolves to that app; evicting on observation
            // would route that attribution lookup through the fallback and re-strand the lock.
            // So the pin keeps answering until the entry has been observed ended for longer than
            // the grace, after which the pin is released and the entry dropped.
            if (e.Pin is { HasEnded: true })
            {
                // Only the first observation sets EndedSeen, so later sweeps measure grace from
                // then. With a 5s sweep cadence and 10s grace, an ended entry seen at t=5 is
                // dropped at the first sweep at or after t=15.
                var seen = e.EndedSeen ??= now;
                if (now - seen >= EndedGrace)
                    (drop ??= []).Add(id);
            }
        }

        if (drop is null)
            return;

        // Removal is deferred to this second pass because a Dictionary cannot be modified while it
        // is being enumerated.
        foreach (var id in drop)
        {
            // Release the pin as the entry leaves the dictionary — the swept identity is no
            // longer held, and a pin left to the finaliser would defer the kernel close.
            _entries[id].Pin?.Dispose();
            _entries.Remove(id);
        }
    }

    /// <summary>Cached entries not yet swept.</summary>
    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    /// <summary>Entries currently holding a pin — the process object kept open.</summary>
    public int Pinned
    {
        // Counts entries holding a pin even if that pin reports HasEnded. This is a linear scan
        // under the lock.
        get { lock (_gate) return _entries.Values.Count(e => e.Pin is not null); }
    }

    /// <summary>Total resolutions performed — every miss and every re-resolution of a stale/unpinned entry.</summary>
    public long Resolutions
    {
        get { lock (_gate) return _resolutions; }
    }

    /// <summary>Resolutions that could not pin the process and fell back to the staleness test.</summary>
    public long UnpinnedResolutions
    {
        get { lock (_gate) return _unpinned; }
    }

    /// <summary>Releases every held pin. The cache cannot be used afterwards.</summary>
    /// <remarks>
    /// Pins are unmanaged process handles; releasing them together bounds how long their process
    /// objects outlive the cache. A pin left to the finaliser would work eventually, but "eventually"
    /// is the wrong contract for a handle.
    /// </remarks>
    public void Dispose()
    {
        lock (_gate)
        {
            // A repeated Dispose is a no-op, so pins are never disposed twice.
            if (_disposed)
                return;
            _disposed = true;

            foreach (var e in _entries.Values)
                e.Pin?.Dispose();
            _entries.Clear();
        }
    }

    /// <summary>
    /// At is immutable, so a refresh replaces the whole Entry rather than updating it. EndedSeen is
    /// the only mutable field.
    /// </summary>
    private sealed class Entry(T identity, IIdentityPin? pin, DateTimeOffset at)
    {
        public T Identity { get; } = identity;

        /// <summary>Null when capture could not pin the process — the entry then relies on the
        /// shorter staleness window alone.</summary>
        public IIdentityPin? Pin { get; } = pin;

        public DateTimeOffset At { get; } = at;

        /// <summary>When a pin was first observed to have ended — the clock starts here, not at the event.</summary>
        public DateTimeOffset? EndedSeen { get; set; }
    }
}
