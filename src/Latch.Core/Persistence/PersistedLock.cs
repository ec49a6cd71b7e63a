using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Latch.Core.Sessions;

namespace Latch.Core.Persistence;

/// <summary>
/// Durable lock record (the lock table). Replaces the on-disk lock-file
/// contract: a per-user SQLite store under ApplicationData, because
/// the lock file was user-writable (an ACL grant exfiltrated a colleague's
/// pending locks) and regenerable (a recursive writable scan destroyed them).
/// </summary>
/// <remarks>
/// OwnerSid is the partition key and must describe the agent's client: the
/// elevated Windows agent binds it to the connecting pipe user (the
/// CallerIdentity bind), which is what makes the locks-not-compromised
/// amendment enforceable end to end. HasWrites is the durable form of the
/// "remote not yet confirmed current" hold the skip-on-present design relies
/// on; it is not merely the downloaded-vs-loaded distinction.
/// WatchDirectory is deliberately NOT reconstructed for re-adopted locks: the
/// original file's protected directory entry dies with the crash (file-lock)
/// or the bumper (environment token), so honestly reporting Unprotected beats
/// a page-granularity "protection" nothing is maintaining.
/// </remarks>
public sealed record PersistedLock(
    string OwnerSid,
    string DocumentPath,
    string PlatformId,
    string ItemId,
    string? CTag,
    LockOrigin Origin,
    DateTimeOffset AcquiredAt,
    bool HasWrites);

/// <summary>Non-persistent. For embeddings without a per-user writable home.</summary>
public sealed class NullLockStore : ILockStore
{
    /// <summary>
    /// Stateless, so one shared instance serves every embedding.
    /// </summary>
    public static readonly NullLockStore Instance = new();

    /// <summary>
    /// Every write is accepted and dropped, so nothing survives a restart and re-adoption finds no
    /// locks.
    /// </summary>
    public Task InitialiseAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task RecordAsync(PersistedLock held, CancellationToken ct = default) => Task.CompletedTask;
    public Task RemoveAsync(string ownerSid, string documentPath, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Always empty, even right after RecordAsync, so callers must not use this store to check
    /// whether a lock is held.
    /// </summary>
    public Task<IReadOnlyList<PersistedLock>> GetOutstandingAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<PersistedLock>>(Array.Empty<PersistedLock>());
    public Task<IReadOnlyList<PersistedLock>> GetOutstandingForAsync(string ownerSid, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<PersistedLock>>(Array.Empty<PersistedLock>());
}
