namespace Latch.Core.Capture;

/// <summary>
/// Holds a process identity in place for as long as the holder needs the answer corroborated.
/// </summary>
/// <remarks>
/// Kept in capture rather than detection because the mechanism that makes the pin <i>safe to hold</i>
/// — retaining the process object, not the id, so the OS cannot recycle the id out from under the
/// holder — lives here. The detection half (<c>ProcessIdentityRegistry</c>) stays ignorant of how it
/// was obtained; this interface is the seam. An implementation that leaks is reclaimed by finalisation,
/// so dropping the reference is always acceptable even when <see cref="System.IDisposable.Dispose"/> is
/// the intended contract.
/// </remarks>
public interface IIdentityPin : IDisposable
{
    /// <summary>
    /// True when the pinned process has terminated. The process object stays held regardless — only
    /// the corroboration stops — so this answers "is there still a process behind this id" for a
    /// user who arrives after the last file handle has closed.
    /// </summary>
    bool HasEnded { get; }
}
