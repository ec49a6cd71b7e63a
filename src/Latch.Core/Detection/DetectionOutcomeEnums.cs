using System.Security.Principal;

namespace Latch.Core.Detection;

/// <summary>
/// Why detection decided what it decided, for the detection log.
/// </summary>
/// <remarks>
/// Only the first failure in the ordering below is named.
/// </remarks>
public enum IgnoreReason
{
    /// <summary>
    /// None is 0, the default of an unset reason. Members are listed in the checking order the
    /// remarks refer to, so the earliest failing check is the one reported.
    /// </summary>
    None,
    NotInSyncRoot,
    UnresolvedPath,
    NonInteractiveSession,
    ExcludedProcess,
    DerivativeFile,
    CoAuthoringFormat,
    NotATriggerEvent,
    Disabled,
    UnattributableUser,

    /// <summary>
    /// The document is under a user's synced folder but its owner SID is not the event's creating
    /// user. On a terminal server (or with fast user switching) another user's folder is reached
    /// through our username-prefixed path; locking it would create their sidecar and record the
    /// hold against us. Most visibly a foreign administrator's <c>.trashed-&lt;id&gt;</c> scratch
    /// straddling user-folder junction points.
    /// </summary>
    ForeignUserRoot,
}

/// <summary>
/// What the application trigger was, for the detection log.
/// </summary>
public enum TriggerSource
{
    /// <summary>
    /// None is 0, the default, and covers outcomes with no application trigger.
    /// </summary>
    None,
    Sidecar,
    Write,
    RenameIntoPlace,
}

/// <summary>
/// What detection decided about one file event.
/// </summary>
public enum DetectionOutcomeKind
{
    /// <summary>
    /// Ignore is 0, so a defaulted outcome reads as Ignore. Pair it with an IgnoreReason to say
    /// why.
    /// </summary>
    Ignore,
    SidecarOpened,

    /// <summary>
    /// The application's sidecar closed while its document remains checked out — the holder is
    /// preparing a save, and that save is the trigger. Emitted so the log can say so rather than
    /// printing a row that looks like nothing happened.
    /// </summary>
    SidecarClosed,

    DocumentSave,
    HandleReleased,
}
