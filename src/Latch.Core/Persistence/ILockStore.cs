using Latch.Core.Capture;

namespace Latch.Core.Persistence;

/// <summary>
/// Holds a lock across a restart so it works before anyone has opened the console.
/// </summary>
/// <remarks>
/// Synthesis needs rights the holder no longer has — the FILE_OBJECT is gone and the registering
/// process may be too — so a lock that was not already recorded cannot be synthesised later. A
/// simple SQLite KV store is enough here; nothing about locks needs relational querying.
/// </remarks>
public interface ILockStore
{
    /// <summary>Opens the database, creating it on first run.</summary>
    Task InitialiseAsync(CancellationToken ct = default);

    /// <summary>Upserts a held lock under its (sid, path) key.</summary>
    Task RecordAsync(PersistedLock held, CancellationToken ct = default);

    /// <summary>
    /// Removes by the same (sid, path) key used by RecordAsync. Any code that records a lock has to
    /// use the identical key strings for removal to match it.
    /// </summary>
    Task RemoveAsync(string ownerSid, string documentPath, CancellationToken ct = default);

    /// <summary>Idempotent. Called once at startup, before capture begins.</summary>
    Task<IReadOnlyList<PersistedLock>> GetOutstandingAsync(CancellationToken ct = default);

    /// <summary>Outstanding locks for one user's logon hydration.</summary>
    /// <remarks>
    /// The whole-database form above is a startup read — every lock on the computer into Core's memory.
    /// The window, which answers one user, does not borrow it: at thousands of users that was the same
    /// table re-walked per user, and a row belongs to exactly one of them.
    /// </remarks>
    Task<IReadOnlyList<PersistedLock>> GetOutstandingForAsync(string ownerSid, CancellationToken ct = default);
}
