namespace Latch.Core.Discovery;

/// <summary>
/// A swappable <see cref="LibraryBindingResolver"/>. The builder builds one of these at startup
/// (detection runs once) but <i>owns</i> it, because the set can legitimately change afterwards:
/// a library only gets a column once a connector.sqlite has been downloaded, and the UI does that
/// download repeatedly. Resolvers themselves hold an immutable snapshot — the match cache in
/// <see cref="Windows.CfApiProviderBackend"/> relies on that — so a new set means a new resolver,
/// swapped in wholesale rather than mutated.
///
/// <para>Resolution reloads on a miss (cooldown-limited): a path under a just-added library misses
/// the snapshot it was built from, and would otherwise need a restart to become tagged.</para>
/// </summary>
public sealed class LibraryBindingSource
{
    private static readonly TimeSpan DefaultCooldown = TimeSpan.FromSeconds(30);

    private readonly Func<IReadOnlyList<LibraryBinding>> _load;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _cooldown;
    private readonly Lock _gate = new();
    private LibraryBindingResolver _resolver;
    private DateTimeOffset _lastLoad;

    /// <summary>Loads the initial binding set through <paramref name="load"/>.</summary>
    /// <param name="load">Reloads the live set — the library folder might now have connector data.</param>
    public LibraryBindingSource(
        Func<IReadOnlyList<LibraryBinding>> load,
        TimeProvider? clock = null,
        TimeSpan? cooldown = null)
    {
        _load = load;
        _clock = clock ?? TimeProvider.System;
        _cooldown = cooldown ?? DefaultCooldown;
        _resolver = new LibraryBindingResolver(load());
        _lastLoad = _clock.GetUtcNow();
    }

    /// <summary>Reloads that happened because resolution missed.</summary>
    public long ReloadsOnMiss { get; private set; }

    /// <summary>Reloads discarded because they came back empty while bindings are live.</summary>
    public long EmptyReloadsIgnored { get; private set; }

    /// <summary>The current set, longest root first.</summary>
    public IReadOnlyList<LibraryBinding> Bindings
    {
        get { lock (_gate) return _resolver.Bindings; }
    }

    /// <summary>Resolve a Windows path, reloading once if it matches nothing.</summary>
    public BoundPath? Resolve(string localPath)
    {
        LibraryBindingResolver current;
        // The resolver is read under the lock but used outside it; each resolver is an immutable
        // snapshot, so a concurrent swap cannot change it mid-lookup.
        lock (_gate) current = _resolver;
        var hit = current.Resolve(localPath);
        if (hit is not null) return hit;
        // A false return means the cooldown blocked the reload, so the miss stands without loading
        // again.
        if (!TryReload()) return null;
        lock (_gate) current = _resolver;
        return current.Resolve(localPath);
    }

    /// <summary>Re-arm so the next miss reloads now. Call after a connector lands or is removed.</summary>
    public void Invalidate()
    {
        // MinValue makes the next cooldown check pass, so the next miss reloads at once.
        lock (_gate) _lastLoad = DateTimeOffset.MinValue;
    }

    private bool TryReload()
    {
        lock (_gate)
        {
            // At most one reload per cooldown window, 30 seconds by default; a burst of misses for
            // unknown paths triggers one load, not one each.
            if (_clock.GetUtcNow() - _lastLoad < _cooldown) return false;
            // The timestamp is set before loading so concurrent misses see the window taken and
            // skip their own load.
            _lastLoad = _clock.GetUtcNow();
            ReloadsOnMiss++;
        }
        // Loading runs outside the lock so Resolve and Bindings are not held up by a slow load.
        var fresh = _load();
        lock (_gate)
        {
            // An empty load while we hold live bindings is almost certainly a mid-write read
            // (the caller flips connector.sqlite with an atomic replace, but be defensive) —
            // discard it rather than torching the set until the next good load.
            if (fresh.Count == 0 && _resolver.Bindings.Count > 0)
            {
                EmptyReloadsIgnored++;
                // Returns true so the caller retries against the kept set, which still misses but
                // costs nothing extra.
                return true;
            }
            // A new resolver is swapped in whole; readers holding the old one finish against it.
            _resolver = new LibraryBindingResolver(fresh);
        }
        return true;
    }
}
