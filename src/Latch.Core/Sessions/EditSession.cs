using Latch.Core.Detection;
using Latch.Core.Platforms;

namespace Latch.Core.Sessions;

/// <summary>
/// A single document being edited across machine and cloud: the unit the service coordinates.
/// </summary>
/// <remarks>
/// <para>
/// Mutable, and deliberately not a <c>record</c>: it is long-lived state that moves through
/// detection, acquisition, save, release and uploading, and the transitions happen on
/// different threads (the file watcher, the ownership GUI, and the save observer). Those
/// threads are serialised per session by the service — this type is the state, the service
/// is the discipline.
/// </para>
/// </remarks>
public sealed class EditSession
{
    /// <summary>
    /// Holds the enum's default value until the first transition is made.
    /// </summary>
    private SessionState _state;

    /// <param name="now">
    /// Required rather than defaulted: every transition this session will ever make is timed
    /// deterministically from a passed-in clock, so a silent wall-clock here would split one
    /// session across two timelines the moment the creation stamp and the first transition
    /// disagree.
    /// </param>
    public EditSession(SessionKey key, DateTimeOffset now)
    {
        Key = key;
        StartedAt = now;
        LastActivityAt = now;
        StateSince = now;
    }

    public SessionKey Key { get; }

    public string DocumentPath => Key.DocumentPath;

    public string OwnerSid => Key.OwnerSid;

    public SessionState State
    {
        get => _state;
        private set
        {
            // Assigning the current state again leaves StateSince unchanged.
            if (_state == value)
            {
                return;
            }

            _state = value;
            // StateSince copies LastActivityAt as it stands at the moment of assignment. A
            // transition therefore records the passed `now` only if the method updated
            // LastActivityAt before setting State.
            StateSince = LastActivityAt;
        }
    }

    /// <summary>
    /// When <see cref="State"/> last changed, on the shared <c>now</c> axis every transition
    /// method is passed. Unlike <c>AwaitingUploadSince</c> this is maintained for every state,
    /// so <see cref="IsQuiescent"/> cannot misfire on an object merely because some other code
    /// path never stamped it. The state is a read-model tag, not a hidden computation, and may
    /// be published as-is.
    /// </summary>
    public DateTimeOffset StateSince { get; private set; }

    public LockOrigin Origin { get; private set; }

    public TriggerSource Trigger { get; private set; }

    public string? ProcessName { get; set; }

    public RemoteItemIdentity? AcquiredIdentity { get; private set; }

    /// <summary>
    /// The identity last observed for the lock, which may have drifted from the one we hold —
    /// that is how a remote edit is detected without asking the cloud for a content hash.
    /// </summary>
    public RemoteItemIdentity? CurrentIdentity { get; private set; }

    /// <summary>True once the local file has shown any edit activity at all.</summary>
    public bool HasWrites { get; private set; }

    /// <summary>
    /// True once the local file has shown any edit activity <b>since we acquired the lock</b>.
    /// Unlike <see cref="HasWrites"/> — which stays set for the whole session, because
    /// <c>Resume</c> ends in <c>Held</c> and <c>Held</c> is not dirty — this is cleared on
    /// acquire, so it answers the question that matters before a release: has the local copy
    /// been touched since the backing file was last authored? Ownership is deliberately
    /// transferable without any local edit (it exists precisely so the file can move between
    /// machines <i>without</i> being opened), and only a local edit makes the lock content
    /// stale; without this the service uploads and rewrites on every hand-back whether or not
    /// there is anything to write.
    /// </summary>
    public bool HasWritesSinceAcquire { get; private set; }

    /// <summary>
    /// Whether we currently know a lock sidecar of our own to be held next to the document.
    /// Maintained on a second axis from <see cref="HasWrites"/> on purpose: once a user has
    /// opened the document this session, Word itself leaves the sidecar in place for the rest
    /// of the session even when we have released the cloud lock, so a single "has writes" flag
    /// cannot say which of the two what we should do before an upload would need to know.
    /// </summary>
    public bool SidecarOpen { get; private set; }

    public DateTimeOffset StartedAt { get; }

    public DateTimeOffset LastActivityAt { get; private set; }

    public DateTimeOffset? LastAcquireAttemptAt { get; private set; }

    /// <summary>
    /// When this session entered <see cref="SessionState.AwaitingUpload"/>, and therefore the
    /// server-side clock the lock heartbeat is measuring against.
    /// </summary>
    /// <remarks>
    /// Carried here rather than read off the file so that the stall timer is the same kind of
    /// clock everywhere it is compared: a value the service stamps itself, in the encoding the
    /// client chose itself when it sent the body.
    /// </remarks>
    public DateTimeOffset? AwaitingUploadSince { get; private set; }

    public string? FailureDetail { get; private set; }

    /// <summary>True while we are, or should be, holding a remote lock we must release.</summary>
    public bool HoldsLock => State is SessionState.Acquiring or SessionState.Held or
        SessionState.HeldDirty or SessionState.OfferPending;

    public void Touch(DateTimeOffset now) => LastActivityAt = now;

    public void RecordWrite(DateTimeOffset now, TriggerSource source)
    {
        // Nothing in this type ever clears HasWrites once it is set.
        HasWrites = true;

        // Only once there is a lock for it to be stale relative to. A write arriving before
        // the acquire completes is covered by the fresh snapshot the acquire itself takes.
        if (AcquiredIdentity is not null)
        {
            HasWritesSinceAcquire = true;
        }

        Trigger = source;
        LastActivityAt = now;
        // Only Held becomes dirty. In any other state a write just sets the flags and the
        // timestamp.
        if (State == SessionState.Held)
        {
            State = SessionState.HeldDirty;
        }
    }

    /// <summary>
    /// When the sidecar was last seen gone, tolerating a brief blip the same way
    /// <see cref="DetectionPolicy"/> tolerates one when a session starts.
    /// </summary>
    public DateTimeOffset? SidecarGoneSince { get; private set; }

    /// <summary>
    /// How long the user had been away, when they have come back: the audit is most useful
    /// when it records "you stepped out for five minutes, not thirty seconds".
    /// </summary>
    public TimeSpan? SidecarAppeared(DateTimeOffset now)
    {
        // Null when no disappearance was recorded. Gone at 10:00 and back at 10:05 gives five
        // minutes.
        TimeSpan? awayFor = SidecarGoneSince is { } goneSince ? now - goneSince : null;

        SidecarOpen = true;
        SidecarGoneSince = null;
        LastActivityAt = now;
        return awayFor;
    }

    public void SidecarDisappeared(DateTimeOffset now)
    {
        SidecarOpen = false;
        // ??= keeps the first disappearance, so repeated close events are measured from the
        // earliest one.
        SidecarGoneSince ??= now;
        LastActivityAt = now;
    }

    /// <summary>
    /// Clears any pending close once it has been handled. Without this a single brief close would
    /// keep <see cref="IsQuiescent"/> false forever, because nothing else ever resets it.
    /// </summary>
    public void SidecarCloseHandled() => SidecarGoneSince = null;

    public void BeginAcquire(LockOrigin origin, DateTimeOffset now)
    {
        Origin = origin;
        LastAcquireAttemptAt = now;
        LastActivityAt = now;
        // Any earlier state is replaced; StateSince takes this call's time.
        State = SessionState.Acquiring;
    }

    /// <summary>
    /// The document's folder is outside every enrolled item tree, so the service holds no cloud
    /// token for it, and one may still not exist when the lock is wanted: in-place upgrade restores
    /// the sync provider only after the first user signs back in. Waiting is the intended path and
    /// <see cref="SessionState.Observed"/> exists for exactly this; <see cref="DeferringSince"/>
    /// separates "waiting" from "not started" so the wait can be bounded.
    /// </summary>
    public DateTimeOffset? DeferringSince { get; private set; }

    /// <summary>
    /// Consecutive acquires that failed without an HTTP response. An <c>HttpRequestException</c>
    /// means the call <b>never completed</b>: no response, no status code, nothing about what the
    /// server did on the far side. Unbounded retry on exactly that signature is a known mistake
    /// in client form, a save loop against an SSO-broken SharePoint answering the same way.
    /// </summary>
    public int TransientAcquireFailures { get; private set; }

    /// <summary>
    /// The acquire failed transiently (see <see cref="TransientAcquireFailures"/>). Deliberately
    /// routed through the same state as an intentional deferral, so the existing cadence and the
    /// snapshot-health screen already describe this session correctly, and so a lock someone else
    /// holds waits exactly as it did before this counter existed. Only the <b>escalation</b> out
    /// of the state is new, and that lives in the acquire path, which knows when the failure
    /// happened and whether <c>ConflictException</c> reads were succeeding alongside it.
    /// </summary>
    public void AcquireFailedTransiently(DateTimeOffset now)
    {
        // The counter goes up before deferring, so it includes this failure. Only an increment
        // appears here.
        TransientAcquireFailures++;
        AcquireDeferred(now);
    }

    public void AcquireDeferred(DateTimeOffset now)
    {
        State = SessionState.Observed;
        // ??= keeps the first deferral, so repeated deferrals do not extend the bounded wait. Only
        // Acquired clears it.
        DeferringSince ??= now;
    }

    public void OfferMade(DateTimeOffset now)
    {
        LastActivityAt = now;
        State = SessionState.OfferPending;
    }

    public void OfferDeclined(DateTimeOffset now)
    {
        LastActivityAt = now;
        State = SessionState.Declined;
    }

    /// <summary>
    /// When ownership was taken. Together with <see cref="LastPathCheckAt"/> it lets
    /// <c>PathRetest</c> say <b>how long</b> a document has been off its enrolled path rather
    /// than only that it is, so the report distinguishes a momentary SharePoint blip from a
    /// document genuinely left outside the synced folder.
    /// </summary>
    public DateTimeOffset? AcquiredAt { get; private set; }

    public void Acquired(RemoteItemIdentity identity, DateTimeOffset now)
    {
        // Leaving Observed through a successful acquire ends the deferral clock.
        DeferringSince = null;
        AcquiredAt = now;
        AcquiredIdentity = identity;
        CurrentIdentity = identity;
        // A new lock starts with no writes since it was taken and ends the run of transient
        // failures.
        HasWritesSinceAcquire = false;
        TransientAcquireFailures = 0;
        LastActivityAt = now;
        // Writes seen before the lock was held make the session HeldDirty straight away.
        State = HasWrites ? SessionState.HeldDirty : SessionState.Held;
    }

    /// <summary>
    /// The last moment <c>PathRetest</c> looked at this file on disk, successful or not — which
    /// is what lets it answer "still there", as distinct from "never checked".
    /// </summary>
    public DateTimeOffset? LastPathCheckAt { get; private set; }

    public void PathChecked(DateTimeOffset now) => LastPathCheckAt = now;

    public void BeginAwaitingUpload(DateTimeOffset now)
    {
        State = SessionState.AwaitingUpload;
        // Restamped on every call. UploadStalled leaves it alone, so a stall is still measured
        // from when awaiting began.
        AwaitingUploadSince = now;
    }

    /// <summary>
    /// The heartbeat stopped extending the lock and it expired under us: the upload is too slow
    /// for still being there to mean anything, so message the user rather than leaving a silent
    /// pending wait.
    /// </summary>
    /// <remarks>
    /// Broken out from <see cref="BeginAwaitingUpload"/> because the first state and a later
    /// stall are different facts and collapsing them made the second unreachable. A document
    /// left passively open on a slow link spends longer than the lock TTL waiting for the
    /// client to PUT before the first release, and that is working exactly as designed: the
    /// TTL is sized only to ride out the save and the immediate upload. Calling that a stall
    /// was the cause of the noise that got the heartbeat switched off on a real WebDAV mount.
    /// </remarks>
    public void UploadStalled()
    {
        // Neither LastActivityAt nor AwaitingUploadSince changes here, so StateSince takes the
        // last activity time.
        State = SessionState.AwaitingUploadStalled;
    }

    public void ObserveIdentity(RemoteItemIdentity identity) => CurrentIdentity = identity;

    /// <summary>
    /// No timestamp is passed, so StateSince takes the last LastActivityAt.
    /// </summary>
    public void BeginRelease() => State = SessionState.Releasing;

    public void Completed() => State = SessionState.Completed;

    /// <summary>
    /// How many of this session's saves the write gate refused. An attempt that now succeeded
    /// looks identical to one that never happened from the outside, and that is the whole
    /// point of the proposal, so someone has to be able to tell the difference: this is what
    /// lets a genuinely stale save be present in the recovery ledger even though the record
    /// of it is gone from disk.
    /// </summary>
    public int SuppressedSaves { get; private set; }

    /// <summary>
    /// Pre-increment returns the new total, so the first refused save returns 1.
    /// </summary>
    public int NoteSuppressedSave() => ++SuppressedSaves;

    public void Failed(string detail)
    {
        // Failed, IdentityLost and AgentLost share FailureDetail. Whichever ran last wins.
        State = SessionState.Failed;
        FailureDetail = detail;
    }

    public void IdentityLost(string detail)
    {
        State = SessionState.IdentityLost;
        FailureDetail = detail;
    }

    /// <summary>
    /// The agent is gone while we hold live claims it is meant to act on, so <i>we</i> have to do
    /// the releasing and we cannot. This is a claim whose owner has stopped existing, which
    /// nothing else will ever resolve.
    /// </summary>
    public void AgentLost(string detail)
    {
        State = SessionState.AgentLost;
        FailureDetail = detail;
    }

    /// <summary>
    /// True when the sidecar is closed, its close has been handled, and there has been no
    /// activity for at least <paramref name="window"/>: the release trigger.
    /// </summary>
    public bool IsQuiescent(DateTimeOffset now, TimeSpan window) =>
        !SidecarOpen
        && SidecarGoneSince is null
        && now - LastActivityAt >= window;
}
