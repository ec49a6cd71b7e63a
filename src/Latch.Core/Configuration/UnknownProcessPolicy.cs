namespace Latch.Core.Configuration;

/// <summary>
/// Declared order differs from ApplicationPolicy: here Offer is the default value 0, while there
/// Lock is. A value converted between the two by number does not keep its meaning.
/// </summary>
public enum UnknownProcessPolicy
{
    /// <summary>
    /// Offer the user the choice — the right default while the list of things that can be
    /// trusted has not been built yet.
    /// </summary>
    Offer,

    /// <summary>
    /// Treat it as knowing nothing, which leaves it alone.
    /// </summary>
    Ignore,

    /// <summary>
    /// Lock anything that works with a synced file which is not on the exclusion list.
    /// The safest setting, and the noisiest.
    /// </summary>
    Lock,
}
