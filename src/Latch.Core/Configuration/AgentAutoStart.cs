namespace Latch.Core.Configuration;

/// <summary>
/// When to start the watcher agent without anyone asking. The watcher cannot subscribe to session
/// changes from session 0 — nothing holds a window-station handle — so for a standard user it can
/// only start inside a session, which makes the service's view of agents sweepable and therefore
/// incomplete for them. That is what <see cref="AtServiceStart"/> is for.
/// </summary>
public enum AgentAutoStart
{
    /// <summary>Icons come from a plain administrator's watcher or from nobody.</summary>
    Never,

    /// <summary>
    /// The watcher for every already-signed-in user is started by the service boot pass, and a
    /// maintenance pass starts one for any user who has none.
    ///
    /// Logon starting is built to get one in ordinarily, but not for a user who is signed in when
    /// the service later recovers a watcher — the logon event is gone by then. The maintenance pass
    /// is what closes that window (see <c>AgentMaintenanceService</c>).
    ///
    /// The session list comes from WTS enumeration, which needs no window station and no
    /// per-station ACE — for a standard user the subscription path does. Agents are re-checked
    /// rather than trusted, for the same PID-reuse reasons as the sweep.
    /// </summary>
    AtServiceStart,

    /// <summary>The watcher is started for every user who signs in.</summary>
    Always,
}
