namespace Latch.Core.Licensing;

/// <summary>
/// What a check found, together with when it found it.
///
/// Kept as the last known state and handed out until the next one
/// lands, so that the rest of the application can ask "where do we
/// stand" and always receive an answer, rather than asking the network
/// and being allowed to fail.
/// </summary>
public sealed record LicenceCheck(
    Entitlement? Entitlement,
    DateTimeOffset CheckedAt,
    string? Detail = null);
