namespace Latch.Core.Configuration;

/// <summary>
/// What Latch does about an application that was not granted an exclusion.
/// </summary>
public enum ApplicationPolicy
{
    /// <summary>
    /// Everything that interacts with a synced file is locked unless it is on the exclusion list.
    /// </summary>
    Lock,

    /// <summary>
    /// Unknown applications are reported so the user can choose per document — the right one early
    /// on while the exclusion defaults are being built up from real usage.
    /// </summary>
    Offer,

    /// <summary>
    /// Applications that are not attributable as Office are left alone. Quieter, in exchange for
    /// the occasional miss.
    /// </summary>
    Ignore,
}
