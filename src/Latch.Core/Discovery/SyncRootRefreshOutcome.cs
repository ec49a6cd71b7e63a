namespace Latch.Core.Discovery;

/// <summary>
/// What one refresh attempt did, in the terms a watching operator needs: an unchanged fleet is a
/// summary line, while <see cref="Failed"/> and <see cref="DiscoveredNothing"/> are warnings that
/// keep the previous snapshot — a mid-logon empty walk must not blind an already-locked session.
/// </summary>
/// <remarks>
/// Keeping the previous snapshot on an empty discovery is the incident this exists to prevent: a
/// transient empty discovery used to unregister the only backend while users had files open.
/// </remarks>
public enum SyncRootRefreshOutcome
{
    /// <summary>Nothing was due. The cheap per-event path answered it by comparing stamps.</summary>
    NotDue,

    /// <summary>Discovery ran and the set was equal to the previous one.</summary>
    Unchanged,

    /// <summary>The set differed from the previous one.</summary>
    Changed,

    /// <summary>Discovery came back empty. The previous snapshot is retained.</summary>
    DiscoveredNothing,

    /// <summary>Discovery threw. The previous snapshot is retained.</summary>
    Failed,
}
