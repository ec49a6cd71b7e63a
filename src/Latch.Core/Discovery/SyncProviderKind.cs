namespace Latch.Core.Discovery;

/// <summary>
/// How a sync root was identified, in the model's provider-neutral vocabulary.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="SyncProviderIds"/> on purpose: those are the shell's string labels
/// and carry its compatibility mapping, where this is the shape the model admits when its value
/// list is enumerable. A third locator kind lands by adding a member here and nowhere downstream.
/// </remarks>
public enum SyncProviderKind
{
    /// <summary>Cloud Files API — identified by the sync-root registry they were registered in.</summary>
    CloudFilesApi,

    /// <summary>
    /// Virtual file system — the shell marks these through a property-store value, where the
    /// provider ID is arguably the only locator that is actually present.
    /// </summary>
    VirtualFileSystem,

    /// <summary>
    /// Not a sync root at all — an ordinary folder registered as a protected one.
    /// </summary>
    PlainFolder,

    /// <summary>
    /// Registered by an operator (<c>ManualRoots</c>) — the escape hatch for a provider whose
    /// roots are otherwise unenumerable, where the value list is open and needs no issue per
    /// provider.
    /// </summary>
    Manual,
}
