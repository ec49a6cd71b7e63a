namespace Latch.Core.Discovery;

/// <summary>
/// A detected cloud-sync root — the ProviderId-first invariant. Identity is
/// (LocalPath, ProviderId); a path reached through more than one provider yields a distinct
/// root per provider so it can be bound twice.
/// </summary>
public sealed record SyncRoot(
    string LocalPath,
    string ProviderId,
    SyncProviderKind Kind,
    string? DisplayName = null,
    string? PlatformId = null,
    string? OwnerSid = null);
