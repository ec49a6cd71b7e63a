namespace Latch.Core.Discovery;

/// <summary>
/// Lock-free view of the machine's sync roots, safe to read from a hook callback.
///
/// <para>
/// The owner publishes a complete array with a single volatile write whenever it
/// rediscovers roots, and callers only ever read.
/// </para>
/// </summary>
public sealed class WatchedRootSnapshot
{
    private volatile (string Path, string? Owner)[] _roots = [];

    /// <summary>
    /// Owners stay null here, so OwnerOf returns null for every path until owners are set.
    /// </summary>
    public void Set(IEnumerable<string> localPaths) =>
        _roots = [.. localPaths.Select(p => (p, (string?)null))];

    public void Set(IEnumerable<(string Path, string? Owner)> roots) =>
        _roots = [.. roots];

    public int Count => _roots.Length;

    /// <summary>
    /// The Windows account owning the root that contains <paramref name="dosPath"/> — the
    /// deepest containing root wins, so a nested root is owned by itself. Null when the
    /// path is in none of them, or when its root's owner was never resolved.
    /// </summary>
    public string? OwnerOf(string dosPath)
    {
        // Read the field once, so the whole loop works on one published array even if Set runs
        // meanwhile.
        var roots = _roots;
        string? owner = null;
        var deepest = -1;
        foreach (var (path, rootOwner) in roots)
        {
            // Roots without an owner are skipped, so a nested root with an unknown owner falls
            // back to its owned parent.
            if (rootOwner is not null
                && WindowsPath.IsWithin(path, dosPath)
                && path.Length > deepest)
            {
                deepest = path.Length;
                owner = rootOwner;
            }
        }

        return owner;
    }

    /// <summary>
    /// True when <paramref name="dosPath"/> is <b>inside a sync root</b>.
    ///
    /// <para>
    /// This is a containment test and nothing more. Before the roots are discovered the set
    /// is empty and everything is reported.
    /// </para>
    /// </summary>
    public bool IsInteresting(string dosPath)
    {
        var roots = _roots;
        // Before the first Set nothing can be ruled out, so every path passes.
        if (roots.Length is 0)
            return true;

        foreach (var (path, _) in roots)
        {
            if (WindowsPath.IsWithin(path, dosPath))
                return true;
        }

        return false;
    }
}
