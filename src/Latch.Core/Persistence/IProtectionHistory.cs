namespace Latch.Core.Persistence;

/// <summary>
/// Owns protection history storage.
/// </summary>
public interface IProtectionHistory
{
    /// <summary>
    /// Opens the database, creating it on first run and applying schema migrations.
    /// </summary>
    Task InitialiseAsync(CancellationToken ct = default);

    /// <summary>
    /// Records one completed protected episode.
    /// </summary>
    Task AppendAsync(ProtectionEvent completed, CancellationToken ct = default);

    /// <summary>
    /// Counters for one user, never filtered by any path — the client filters when it
    /// renders a document.
    /// </summary>
    ProtectionSummary SummaryFor(string ownerSid);
}
