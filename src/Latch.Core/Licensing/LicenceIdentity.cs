namespace Latch.Core.Licensing;

/// <summary>
/// Who asks for a licence check, and with what ticket in hand.
///
/// The body of a check carries <c>userId</c> and <c>tenantId</c>, and
/// the optional <c>licenceKey</c>. None of this is anything an
/// installation computes for itself, which is why it reaches the client
/// as arguments rather than being read from configuration here.
/// </summary>
public sealed record LicenceIdentity(
    string UserId,
    string TenantId,
    string? LicenceKey = null);
