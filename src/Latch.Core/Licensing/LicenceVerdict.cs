namespace Latch.Core.Licensing;

/// <summary>
/// Only NeverChecked describes the state before any answer, and it is never re-entered once an
/// answer exists. Grace and GraceExpired come from the offline window, while Expired and Refused
/// come from the licence or its signature.
/// </summary>
public enum LicenceVerdict
{
    /// <summary>Server answer, still inside its freshness window.</summary>
    Licensed,

    /// <summary>
    /// No connection answer for a while, but still inside the offline window. This is an
    /// interruption, not a compliance state, and nothing has been blocked.
    /// </summary>
    Grace,

    /// <summary>The offline window has run out without a fresh answer.</summary>
    GraceExpired,

    /// <summary>The licence has expired.</summary>
    Expired,

    /// <summary>No database, no activation, or a signed response that does not match.</summary>
    Refused,

    /// <summary>
    /// No licence response has ever been received and the licence key has never been validated on
    /// this machine — a fresh install that has not yet made its first server check. Once a real
    /// response exists and validation fails, the verdict goes to <see cref="Refused"/>, not back here.
    /// </summary>
    NeverChecked,
}
