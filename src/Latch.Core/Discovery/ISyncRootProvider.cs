using Latch.Core.Configuration;

namespace Latch.Core.Discovery;

/// <summary>
/// Discovers sync roots across the cooperating providers Latch is built to interoperate with.
/// </summary>
public interface ISyncRootProvider
{
    /// <summary>
    /// Every sync root currently present, across all providers, with options applied. Throws if an
    /// enumeration fails — call from an explicit refresh so the caller keeps its previous snapshot,
    /// never mid-session where discovery can race a provider teardown.
    /// </summary>
    IReadOnlyCollection<SyncRoot> Discover();
}
