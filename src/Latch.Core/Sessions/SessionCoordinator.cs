using System.Linq;

namespace Latch.Core.Sessions;

/// <summary>
/// Identity of one open document under one user: the owner (<c>OwnerSid</c>) and the
/// document path. Both parts compare case-insensitively.
/// </summary>
public readonly record struct SessionKey(string OwnerSid, string DocumentPath)
{
    /// <summary>
    /// Equals and GetHashCode must both use OrdinalIgnoreCase. If either stopped, keys that differ
    /// only in case would compare equal but hash apart.
    /// </summary>
    public bool Equals(SessionKey other)
        => string.Equals(OwnerSid, other.OwnerSid, StringComparison.OrdinalIgnoreCase)
        && string.Equals(DocumentPath, other.DocumentPath, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode()
        => HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(OwnerSid),
            StringComparer.OrdinalIgnoreCase.GetHashCode(DocumentPath));

    /// <summary>
    /// This is for display only. The colon separator is not escaped, so the output cannot be split
    /// back into its two parts reliably.
    /// </summary>
    public override string ToString() => $"{OwnerSid}:{DocumentPath}";
}

/// <summary>
/// A change offered to an agent for acknowledgement before it lands, identified by
/// <c>(OwnerSid, DocumentPath)</c> — the same pair a <see cref="SessionKey"/> carries.
/// </summary>
/// <param name="OwnerSid">The account the change belongs to.</param>
/// <param name="DocumentPath">The file the change was made to.</param>
/// <param name="ProcessName">The process that wrote the file, or null.</param>
/// <param name="AllowRemember">Whether the prompt should offer "remember this choice".</param>
public sealed record LockOffer(string OwnerSid, string DocumentPath, string ProcessName, bool AllowRemember = true);

/// <summary>
/// <see cref="ILocalFileState"/> backed directly by the file system. When existence cannot
/// be determined the file counts as existing; size and write time come back null when the
/// file is missing or cannot be read.
/// </summary>
public sealed class SystemLocalFileState : ILocalFileState
{
    public bool Exists(string path)
    {
        try
        {
            // File.Exists answers false when it cannot look; GetAttributes throws instead, and
            // only "not found" means the file is gone.
            return !File.GetAttributes(path).HasFlag(FileAttributes.Directory);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
        catch
        {
            // If existence cannot be determined, the file counts as existing, so the caller does
            // not treat the file as gone.
            return true;
        }
    }

    public long? GetSize(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : null;
        }
        catch (Exception throwable) when (throwable is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public DateTimeOffset? GetLastWriteTimeUtc(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // LastWriteTimeUtc is already in UTC, so it is wrapped with a zero offset and no local
            // conversion happens.
            return info.Exists ? new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) : null;
        }
        catch (Exception throwable) when (throwable is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// Helpers for fitting names into notification titles of at most
/// <see cref="TitleLimit"/> characters.
/// </summary>
public static class NotificationText
{
    public const int TitleLimit = 63;

    /// <summary>
    /// Elides <paramref name="name"/> to at most <paramref name="max"/> characters,
    /// keeping both ends: a display name and a file name are identified by what is
    /// unique about them, and that is the beginning for one and the extension for the
    /// other. Names at or under the limit come back untouched.
    /// </summary>
    public static string Elide(string name, int max)
    {
        // With max at 1 or below there is no room for an ellipsis, so the name is only cut from
        // the front. A negative max is clamped to 0, which avoids passing a negative length to the
        // range.
        if (max <= 1)
        {
            return name.Length <= max ? name : name[..Math.Max(max, 0)];
        }
        if (string.IsNullOrEmpty(name) || name.Length <= max)
        {
            return name;
        }
        // Example: name "abcdefghij" with max 5 gives budget 4 and front 2, so the head keeps 2
        // characters, then the ellipsis, then the last 2: "ab…ij". When the budget is odd, the
        // head gets the extra character.
        var budget = max - 1; // one character is the ellipsis
        var front = budget / 2;
        return string.Concat(name.AsSpan(0, budget - front), "…", name.AsSpan(name.Length - front));
    }

    /// <summary>
    /// Elides <paramref name="name"/> so that it fits beside <paramref name="wording"/>
    /// within <see cref="TitleLimit"/>. Floored at 8 so a very long wording is not left
    /// naming nothing.
    /// </summary>
    public static string ForTitle(string name, string wording)
    {
        // Example: a wording of 20 characters leaves 63 − 20 = 43 for the name. A wording of 60
        // characters would leave 3, so the floor raises it to 8. In that case the title can run
        // past TitleLimit.
        return Elide(name, Math.Max(TitleLimit - wording.Length, 8));
    }
}

/// <summary>
/// One signed-in user who is not protected, with the reason.
/// </summary>
public sealed record UnprotectedUser(string UserSid, string Reason);

/// <summary>
/// Watches a machine's logged-on users for ones that no agent can act for. A user is
/// fine when an agent can act for them (<c>canAct</c>) and no licence problem is
/// reported for them.
/// </summary>
public sealed class ProtectionMonitor
{
    private readonly IInteractiveSessionProvider _sessions;
    private readonly Func<string, bool> _canAct;
    private readonly Func<string, string?> _licenceProblem;
    private readonly HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Signed-in users unprotected at this check for the first time since they were last
    /// reported — one notification as somebody becomes unprotected, not one per poll while
    /// they stay so.
    /// </summary>
    public IReadOnlyList<UnprotectedUser> NewlyUnprotected { get; private set; } = Array.Empty<UnprotectedUser>();

    /// <summary>
    /// Users who were reported unprotected on a previous check, are still signed in and
    /// are protected again — the "protection restored" edge.
    /// </summary>
    public IReadOnlyList<string> Recovered { get; private set; } = Array.Empty<string>();

    /// <summary>Signed-in users unprotected at the last check.</summary>
    public IReadOnlyList<UnprotectedUser> Current { get; private set; } = Array.Empty<UnprotectedUser>();

    public ProtectionMonitor(
        IInteractiveSessionProvider sessions,
        Func<string, bool> canAct,
        Func<string, string?>? licenceProblem = null)
    {
        _sessions = sessions;
        _canAct = canAct;
        // Without a licence check, no user is ever reported for a licence problem.
        _licenceProblem = licenceProblem ?? (_ => null);
    }

    /// <summary>
    /// The reason a user is unprotected, or null when they are protected: with an agent
    /// able to act for them, only a licence problem counts; without one, they are
    /// unprotected.
    /// </summary>
    private string? Problem(string sid)
    {
        // A user the agent can act for is protected unless the licence check returns a reason. A
        // null reason means protected.
        if (_canAct(sid))
        {
            return _licenceProblem(sid);
        }
        return "signed in, but no Latch agent has announced it can act for them; their files will NOT be locked";
    }

    /// <summary>
    /// Recomputes the signed-in, unprotected set. Call on each poll tick before reading
    /// <see cref="NewlyUnprotected"/> / <see cref="Recovered"/> / <see cref="Current"/>.
    /// </summary>
    public void Check()
    {
        var loggedOn = _sessions.LoggedOnUserSids();
        var now = loggedOn
            .Select(sid => new UnprotectedUser(sid, Problem(sid)))
            .Where(u => u.Reason is not null)
            .ToList();
        // Set lookups use the same case-insensitive rule as _reported, so SIDs that differ only in
        // case count as one user.
        var nowSet = now.Select(u => u.UserSid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        NewlyUnprotected = now.Where(u => !_reported.Contains(u.UserSid)).ToList();

        var loggedOnSet = loggedOn.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Recovered is computed from _reported before that set changes on this check. Any move of
        // this step after the set is updated would lose the edge.
        Recovered = _reported.Where(sid => loggedOnSet.Contains(sid) && !nowSet.Contains(sid)).ToList();
        foreach (var sid in Recovered)
        {
            _reported.Remove(sid);
        }
        // Users who have signed out are dropped from the reported set. If they sign in again still
        // unprotected, they are reported afresh, and their sign-out never shows up in Recovered.
        _reported.RemoveWhere(sid => !loggedOnSet.Contains(sid));
        // This runs after the removals above, so a user who is newly unprotected ends up in
        // _reported even when the same check also removed an older entry for them.
        foreach (var u in NewlyUnprotected)
        {
            _reported.Add(u.UserSid);
        }
        Current = now;
    }
}
