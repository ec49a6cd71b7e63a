namespace Latch.Core.Capture;

/// <summary>File-system operations a driver can report, independent of the wire payload.</summary>
/// <remarks>
/// Delete is deliberately separate from Cleanup: on NTFS a delete-on-close actually deletes here,
/// and the os-lock-hooks adapter only records targets from delete-class events without re-checking
/// disposition at cleanup. On FAT/exFAT the delete shape is close-only, so that path keeps relying
/// on <see cref="Cleanup"/>.
/// </remarks>
public enum FileEventKind
{
    /// <summary>
    /// Member order sets the underlying values 0 to 7. Anything persisted or compared by number
    /// depends on this order.
    /// </summary>
    Create,
    CreateNewFile,
    Write,
    RenamePath,
    SetInfo,
    DeletePath,
    Cleanup,
    Close,
}
