namespace Latch.Core.Configuration;

/// <summary>
/// Reads enterprise policy from wherever it is configured.
/// </summary>
/// <remarks>
/// A seam rather than a concrete HKLM read, for the same reason <c>ISyncRootProvider</c> is:
/// tests supply the policy directly instead of writing under
/// <c>SOFTWARE\Policies\Latch</c>, and a non-Windows build has somewhere to say there
/// is none.
/// </remarks>
public interface IPolicySource
{
    /// <summary>
    /// The policy in force, or <see cref="PolicySnapshot.None"/> — which is the common
    /// case on a machine that has never been managed, not an error.
    /// </summary>
    PolicySnapshot Read();
}

/// <summary>
/// How Latch handles documents in formats whose concurrent open is governed by
/// co-authoring — docx/xlsx/pptx and their macro-enabled relatives.
/// </summary>
public enum OfficeFormatPolicy
{
    /// <summary>
    /// Co-authoring formats are not eligible for a lock at all.
    /// </summary>
    Exclude,

    /// <summary>
    /// Co-authoring formats are locked like any other document — for an estate where
    /// co-authoring is known not to be in use.
    /// </summary>
    LockNoCoAuthoringEstate,
}
