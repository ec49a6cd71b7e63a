using System.Collections.Concurrent;
using Latch.Core.Capture;
using Latch.Core.Configuration;
using Latch.Core.Detection;
using Latch.Core.Persistence;
using Latch.Core.Platforms;
using Microsoft.Extensions.Logging;

namespace Latch.Core.Sessions;

/// <summary>
/// Owns multi-save editing sessions: decides when to lock, when to hold, and when to release.
/// </summary>
/// <remarks>
/// Driven by two inputs. Detection events arrive via <see cref="HandleAsync" />; a periodic
/// <see cref="TickAsync" /> watches checkout state and ends sessions that have gone quiet or whose
/// document has closed.
/// </remarks>
public sealed class SessionManager
{
    private static readonly TimeSpan MovedItemCheckAfter = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MovedItemCheckInterval = TimeSpan.FromSeconds(15);
    private readonly LatchOptions _options;
    private readonly ISyncPlatformRouter _platforms;
    private readonly ILatchNotifier _notifier;
    private readonly TimeProvider _clock;
    private readonly ILocalFileState _localFiles;
    private readonly IOptionsStore? _optionsStore;
    private readonly ILogger<SessionManager> _log;
    private readonly Func<string, string?> _licenceProblem;
    /// <summary>
    /// 150 ticks between census log lines.
    /// </summary>
    private const int CensusEveryTicks = 150;

    // Ticks since the last census line in the log.
    private int _ticksSinceCensus;
    private readonly ILockStore _lockStore;
    private readonly IProtectionHistory _history;
    // Writes discarded because the file they named did not exist.
    private long _phantomWrites;

    /// <summary>How many times an acquisition that failed transiently is retried.</summary>
    public const int MaxTransientAcquireRetries = 3;

    /// <summary>
    /// Keyed by owner and document, so two users editing the same file have separate sessions.
    /// </summary>
    private readonly ConcurrentDictionary<SessionKey, EditSession> _sessions = new();

    // Users who have paused Latch. Held in memory only, so a restart clears it.
    private readonly HashSet<string> _pausedUsers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Creates a session manager. <paramref name="lockStore"/> defaults to the no-op store for tests.</summary>
    public SessionManager(
        LatchOptions options,
        ISyncPlatformRouter platforms,
        ILatchNotifier notifier,
        TimeProvider? clock = null,
        ILogger<SessionManager>? log = null,
        ILocalFileState? localFiles = null,
        ILockStore? lockStore = null,
        IOptionsStore? optionsStore = null,
        IProtectionHistory? history = null,
        Func<string, string?>? licenceProblem = null)
    {
        _options = options;
        _platforms = platforms;
        _notifier = notifier;
        _clock = clock ?? TimeProvider.System;
        _localFiles = localFiles ?? new SystemLocalFileState();
        _optionsStore = optionsStore;
        _licenceProblem = licenceProblem ?? (_ => null);
        _lockStore = lockStore ?? NullLockStore.Instance;
        _history = history ?? NullProtectionHistory.Instance;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<SessionManager>.Instance;
    }

    /// <summary>Snapshot of live sessions, for diagnostics and the status UI. The collection is a copy.</summary>
    public IReadOnlyCollection<EditSession> Sessions => _sessions.Values.ToList();

    /// <summary>
    /// How many writes were discarded because their file no longer existed.
    /// </summary>
    /// <remarks>
    /// Each one is a session that would otherwise have been created for a document the user never edited.
    /// A climbing number says the mapper is still emitting paths it cannot vouch for.
    /// </remarks>
    public long PhantomWrites => Interlocked.Read(ref _phantomWrites);

    /// <summary>Sessions belonging to one user, for their own diagnostic view.</summary>
    public IReadOnlyCollection<EditSession> SessionsFor(string ownerSid)
    {
        return _sessions.Values.Where(s => string.Equals(s.OwnerSid, ownerSid, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Looks up a session for a specific user and document, if one exists.</summary>
    public EditSession? Find(string ownerSid, string documentPath)
    {
        return _sessions.TryGetValue(new SessionKey(ownerSid, documentPath), out var session) ? session : null;
    }

    /// <summary>
    /// Whether a user has paused Latch.
    /// </summary>
    public bool IsPaused(string ownerSid)
    {
        lock (_pausedUsers)
        {
            return _pausedUsers.Contains(ownerSid);
        }
    }

    /// <summary>Pauses or resumes Latch for one user without touching the machine-wide setting.</summary>
    /// <remarks>
    /// Pausing ends the user's sessions at once: sessions holding a lock are ended as on close, the rest
    /// are dropped; one still acquiring is ended as its acquire completes.
    /// </remarks>
    public async Task SetPausedAsync(string ownerSid, bool paused, CancellationToken ct = default)
    {
        lock (_pausedUsers)
        {
            if (paused)
            {
                _pausedUsers.Add(ownerSid);
            }
            else
            {
                _pausedUsers.Remove(ownerSid);
            }
        }

        if (!paused) return;

        // SessionsFor returns a copy, so removing entries while looping is allowed. The paused
        // flag is already set, so no new events for this user can start sessions during the loop.
        foreach (var session in SessionsFor(ownerSid))
        {
            if (session.State == SessionState.Acquiring)
            {
                // No lock is held yet; the acquire in flight ends the session once it has one.
                continue;
            }
            if (session.HoldsLock)
            {
                await EndSessionAsync(session, ct).ConfigureAwait(false);
            }
            else
            {
                // Unlocked sessions are dropped without the edits-not-protected warning that
                // EndSessionAsync would log.
                _sessions.TryRemove(session.Key, out _);
            }
        }
    }

    /// <summary>
    /// Processes one detection outcome: creates or advances the session for the writing user and file.
    /// </summary>
    public async Task HandleAsync(DetectionOutcome outcome, CancellationToken ct = default)
    {
        if (outcome.Kind == DetectionOutcomeKind.Ignore || outcome.DocumentPath is null) return;

        // A paused user's events are not acted on at all.
        if (IsPaused(outcome.Event.UserSid)) return;

        var now = _clock.GetUtcNow();
        var key = new SessionKey(outcome.Event.UserSid, outcome.DocumentPath);

        // The licence is asked only before a new session is created; existing sessions are unaffected.
        var opensSession = outcome.Kind is DetectionOutcomeKind.SidecarOpened or DetectionOutcomeKind.DocumentSave;
        // The licence is checked only for a key that is new, so a user who runs out of licence
        // keeps their existing sessions and locks.
        if (opensSession && !_sessions.ContainsKey(key) && _licenceProblem(outcome.Event.UserSid) is { } exhausted)
        {
            _log.LogDebug("No new locks for {Sid}: {Problem}. Leaving {Path} unlocked", outcome.Event.UserSid, exhausted, outcome.DocumentPath);
            return;
        }

        // A save on a path that no longer exists is not a document, whatever the mapping said it was: a
        // write mapped through the object map can name a temporary file that vanished moments after the
        // save, or a recycled file-object address.
        if (outcome is { Kind: DetectionOutcomeKind.DocumentSave,
                Source: TriggerSource.Write,
                Event.PathSource: PathSource.ObjectMap } && !_sessions.ContainsKey(key)
            && !_localFiles.Exists(outcome.DocumentPath!))
        {
            Interlocked.Increment(ref _phantomWrites);
            _log.LogInformation(
                "Ignored a write by {Process} attributed to {Path}, which does not exist: either a temporary " +
                "renamed or deleted before Latch saw its write, or a recycled file-object address. Not a save " +
                "of a document ({Count} so far)",
                outcome.Event.ProcessName, outcome.DocumentPath, Interlocked.Read(ref _phantomWrites));
            return;
        }

        EditSession session;
        if (outcome.Kind is DetectionOutcomeKind.SidecarOpened or DetectionOutcomeKind.DocumentSave)
        {
            // GetOrAdd stamps StartedAt only on creation. Later events for the key reuse the
            // session, so age measures from the first sidecar or save.
            session = _sessions.GetOrAdd(key, k => new EditSession(k, now));
        }
        else if (!_sessions.TryGetValue(key, out session!))
        {
            return;
        }

        // The first event's process is the one that sticks. Later events from other processes
        // never replace it, and offers and remembering use it.
        if (session.ProcessName is null) session.ProcessName = outcome.Event.ProcessName;

        switch (outcome.Kind)
        {
            case DetectionOutcomeKind.SidecarOpened:
                var gap = session.SidecarAppeared(now);
                if (gap is { } g) _log.LogInformation(
                    "Sidecar for {Path} reappeared after {Gap:n0} ms; a save, not a close. The session continues",
                    session.DocumentPath, g.TotalMilliseconds);
                // The lock is not started again while one is held, in flight or declined. A
                // reappearing sidecar only refreshes the close tracking.
                if (!session.HoldsLock && session.State is not (SessionState.Acquiring or SessionState.Declined))
                    await OnSidecarOpenedAsync(session, outcome, ct).ConfigureAwait(false);
                break;

            case DetectionOutcomeKind.SidecarClosed:
                session.SidecarDisappeared(now);
                break;

            case DetectionOutcomeKind.DocumentSave:
                // The first save is logged with the signal that detected it.
                if (!session.HasWrites)
                    _log.LogInformation("First save on {Path} detected by {Signal}", session.DocumentPath, outcome.Source);

                session.RecordWrite(now, outcome.Source);
                await OnSaveAsync(session, outcome, ct).ConfigureAwait(false);
                break;

            case DetectionOutcomeKind.HandleReleased:
                // A handle going away does not show that the user closed the document, so it ends nothing.
                break;
        }
    }

    // ---- inbound handlers ----------------------------------------------

    private async Task OnSidecarOpenedAsync(EditSession session, DetectionOutcome outcome, CancellationToken ct)
    {
        var normalised = DetectionRules.NormaliseProcess(outcome.Event.ProcessName);
        var process = outcome.Event.ProcessName ?? "unknown";

        // An application with its own setting may be offered the lock or ignored; otherwise opening locks.
        var usersPolicy = _options.FindApplicationPolicy(normalised);
        if (usersPolicy is { } listed)
        {
            // Lock is omitted from the switch, so it and any unlisted value reach AcquireAsync
            // below.
            switch (listed)
            {
                case ApplicationPolicy.Offer:
                    // An offer already outstanding is not made again.
                    if (session.State == SessionState.OfferPending) return;

                    _log.LogInformation(
                        "Offering a lock on {Path} to {Sid}: {Process} opened it and is set to Offer for this application (from {Kind}, path via {PathSource})",
                        session.DocumentPath, session.OwnerSid, process, outcome.Event.Kind, outcome.Event.PathSource);

                    session.OfferMade(_clock.GetUtcNow());
                    await _notifier.OfferLockAsync(new LockOffer(
                        session.OwnerSid,
                        session.DocumentPath,
                        process,
                        _options.UsersMayRemember(DetectionRules.NormaliseProcess(process))), ct).ConfigureAwait(false);
                    return;

                case ApplicationPolicy.Ignore:
                    _log.LogInformation(
                        "Not locking {Path} opened by {Process}: it is set to Ignore for this application",
                        session.DocumentPath, process);
                    // Ignore drops the session, so the next open or save builds it afresh and asks
                    // the policy again.
                    _sessions.TryRemove(session.Key, out _);
                    return;

                // Lock is not listed here: it falls through to the acquisition below.
            }
        }

        await AcquireAsync(session, LockOrigin.Sidecar, ct).ConfigureAwait(false);
    }

    private async Task OnSaveAsync(EditSession session, DetectionOutcome outcome, CancellationToken ct)
    {
        // A declined session stays dormant no matter how many saves arrive.
        if (session.State == SessionState.Declined) return;

        // While an offer is outstanding, a known editor saving the file makes the offer moot.
        if (session.State == SessionState.OfferPending && outcome.IsKnownEditor)
        {
            _log.LogInformation("A known editor saved {Path} while a lock offer was outstanding; locking rather than waiting", session.DocumentPath);
            await AcquireAsync(session, LockOrigin.AllowlistedEditor, ct).ConfigureAwait(false);
            return;
        }

        // A held lock needs nothing more from a save.
        if (session.HoldsLock)
        {
            return;
        }

        // While an offer or an acquisition is outstanding, saves are counted and only sparsely logged.
        if (session.State is SessionState.OfferPending or SessionState.Acquiring)
        {
            var unattended = _clock.GetUtcNow() - session.StartedAt;
            // Logging happens on the 1st, 10th, 100th and 1000th suppressed save only, so a busy
            // document during a long offer writes four lines rather than one per save.
            if (session.NoteSuppressedSave() is 1 or 10 or 100 or 1000)
            {
                _log.LogWarning(
                    "Save on {Path} suppressed: session has been {State} for {Age} ({Count} saves ignored). No lock will be taken for this document until it clears.",
                    session.DocumentPath, session.State, unattended, session.SuppressedSaves);
            }
            return;
        }

        if (outcome.IsKnownEditor)
        {
            // While an acquisition is deferred, saves retry it no faster than the retry interval.
            if (session.DeferringSince is not null
                && !ShouldRetryAcquire(session, _clock.GetUtcNow()))
            {
                return;
            }
            await AcquireAsync(session, LockOrigin.AllowlistedEditor, ct).ConfigureAwait(false);
            return;
        }

        // Not a known editor: the process's own configured policy, else the general default.
        var process = outcome.Event.ProcessName ?? "unknown";
        var usersProcess = _options.FindApplicationPolicy(DetectionRules.NormaliseProcess(outcome.Event.ProcessName));
        var policy = _options.EffectivePolicyFor(DetectionRules.NormaliseProcess(outcome.Event.ProcessName));

        var normalised = DetectionRules.NormaliseProcess(outcome.Event.ProcessName);
        var because = usersProcess is not null
            ? $"it is set to {usersProcess} for this application"
                + (_options.Policy.FindApplicationPolicy(normalised) is not null ? " by administrator policy" : "")
            : $"it has no setting of its own and the general setting is {_options.EffectiveUnknownProcessPolicy}"
                + (_options.Policy.UnknownProcessPolicy is not null ? " (set by administrator policy)" : "");

        if (policy == ApplicationPolicy.Lock)
        {
            _log.LogInformation("Locking {Path} for unrecognised process {Process}: {Because}", session.DocumentPath, process, because);
            await AcquireAsync(session, LockOrigin.AllowlistedEditor, ct).ConfigureAwait(false);
            return;
        }

        if (policy == ApplicationPolicy.Ignore)
        {
            _log.LogInformation("Not locking {Path} saved by {Process}: {Because}", session.DocumentPath, process, because);
            _sessions.TryRemove(session.Key, out _);
            return;
        }

        _log.LogInformation(
            "Offering a lock on {Path} to {Sid}: {Process} is not an automatic editor, {Because} (from {Kind}, path via {PathSource})",
            session.DocumentPath, session.OwnerSid, process,
            because, outcome.Event.Kind, outcome.Event.PathSource);

        // OfferMade moves the session to OfferPending, so further saves are suppressed until the
        // answer or the timeout.
        session.OfferMade(_clock.GetUtcNow());
        await _notifier.OfferLockAsync(new LockOffer(
            session.OwnerSid,
            session.DocumentPath,
            process,
            _options.UsersMayRemember(DetectionRules.NormaliseProcess(process))), ct)
            .ConfigureAwait(false);
    }

    // ---- user responses -------------------------------------------------

    /// <summary>Records the user's answer to a lock offer and acts on it.</summary>
    public async Task RespondToOfferAsync(string ownerSid, string documentPath, OfferResponse response, CancellationToken ct = default)
    {
        var key = new SessionKey(ownerSid, documentPath);
        // Answers to offers that timed out, were withdrawn or were already answered arrive here
        // and are dropped.
        if (!_sessions.TryGetValue(key, out var session) || session.State != SessionState.OfferPending)
        {
            return;
        }

        // A choice is remembered only where policy still lets users remember this application.
        if (response == OfferResponse.AcceptedAndRemember
            && session.ProcessName is { } filed
            && !_options.UsersMayRemember(DetectionRules.NormaliseProcess(filed)))
        {
            _log.LogInformation(
                "Locking {Path} as asked, but NOT remembering {Process}: administrator policy decides what Latch does for it",
                session.DocumentPath, filed);
            response = OfferResponse.Accepted;
        }

        switch (response)
        {
            case OfferResponse.Unanswered:
                // No lock and no record.
                _sessions.TryRemove(key, out _);
                break;

            case OfferResponse.Declined:
                // Not removed: a dormant session is what prevents the next save from offering all over again.
                session.OfferDeclined(_clock.GetUtcNow());
                _log.LogInformation("Lock on {Path} declined by {Sid}; not asking again while it stays in use",
                    session.DocumentPath, session.OwnerSid);
                break;

            case OfferResponse.AcceptedAndRemember:
                if (session.ProcessName is { } process)
                {
                    // Only a trailing ".exe" is stripped, ignoring case; for example "Editor.EXE"
                    // is stored as "Editor".
                    var normalised = process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? process[..^4]
                        : process;
                    _options.EditorAllowlist.Add(normalised);

                    // The process's own setting is consulted before the allowlist, so it is set to Lock as well.
                    if (_options.FindLocalApplicationPolicy(normalised) is { } decided && decided != ApplicationPolicy.Lock)
                        _options.ApplicationPolicies[normalised] = ApplicationPolicy.Lock;

                    // The in-memory options change even when the save fails, so the choice holds
                    // until restart either way.
                    if (_optionsStore is not null)
                    {
                        try
                        {
                            await _optionsStore.SaveAsync(_options, ct).ConfigureAwait(false);
                            _log.LogInformation("Promoted {Process} into the editor allowlist from a user offer, and saved it", normalised);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            _log.LogError(ex, "Promoted {Process} into the editor allowlist for this run, but could NOT save it: the user will have to answer again after a restart",
                                normalised);
                        }
                    }
                    else
                    {
                        _log.LogWarning("Promoted {Process} into the editor allowlist for this run only: no options store is configured, so it will be forgotten when the service restarts", normalised);
                    }
                }
                // A lock always follows a remember.
                await AcquireAsync(session, LockOrigin.UserGranted, ct).ConfigureAwait(false);
                break;

            case OfferResponse.Accepted:
                await AcquireAsync(session, LockOrigin.UserGranted, ct).ConfigureAwait(false);
                break;
        }
    }

    // ---- lock lifecycle --------------------------------------------------

    private async Task AcquireAsync(EditSession session, LockOrigin origin, CancellationToken ct)
    {
        // A licence that admits no new locks leaves the document unlocked; saves carry on locally.
        if (_licenceProblem(session.OwnerSid) is { } problem)
        {
            _log.LogDebug("No new locks for {Sid}: {Problem}. Leaving {Path} unlocked", session.OwnerSid, problem, session.DocumentPath);
            // A session that already holds a lock is kept even when the licence stops new ones, so
            // its checkout can still be released.
            if (!session.HoldsLock) _sessions.TryRemove(session.Key, out _);
            return;
        }

        // BeginAcquire is expected to stamp LastAcquireAttemptAt, which ShouldRetryAcquire uses
        // for its 2 s spacing. That stamping is not shown here.
        session.BeginAcquire(origin, _clock.GetUtcNow());

        // We always act as the user who owns the document: their credentials are the ones with rights to
        // release the checkout later.
        var platform = _platforms.For(session.OwnerSid);
        if (platform is null)
        {
            // After a transient failure with writes, a missing agent is retried a bounded number of times.
            if (session.TransientAcquireFailures > 0)
            {
                // A missing agent is retried only after an earlier transient failure on a session
                // with saves, and at most MaxTransientAcquireRetries (3) times. For example,
                // failures 1 and 2 retry, and the third drops the session.
                if (session.HasWrites && session.TransientAcquireFailures < MaxTransientAcquireRetries)
                {
                    session.AcquireFailedTransiently(_clock.GetUtcNow());
                    _log.LogInformation("Could not lock {Path} yet (no agent able to act for this user); retrying ({Attempt} of {Max})",
                        session.DocumentPath, session.TransientAcquireFailures, MaxTransientAcquireRetries);
                    return;
                }

                _log.LogWarning("Could not lock {Path}: no agent is able to act for this user. It stays unlocked for this session", session.DocumentPath);
            }
            else
            {
                _log.LogDebug("No agent for {Sid}; leaving {Path} unlocked", session.OwnerSid, session.DocumentPath);
            }

            _sessions.TryRemove(session.Key, out _);
            return;
        }

        try
        {
            var remote = await platform.ResolveAsync(session.DocumentPath, ct).ConfigureAwait(false);
            if (remote is null)
            {
                // A managed path that does not resolve yet is deferred and retried; an off-platform path
                // will never resolve, so the session ends at once.
                if (platform.IsManagedPath(session.DocumentPath))
                {
                    session.AcquireDeferred(_clock.GetUtcNow());
                    _log.LogDebug("{Path} not on the server yet; will retry", session.DocumentPath);
                }
                else
                {
                    _sessions.TryRemove(session.Key, out _);
                }
                return;
            }

            var result = await platform.AcquireAsync(remote, ct).ConfigureAwait(false);

            if (result is { Succeeded: true, Identity: not null })
            {
                session.Acquired(result.Identity, _clock.GetUtcNow());
                _log.LogInformation("Locked {Path} ({Origin}) triggered by {Trigger}",
                    session.DocumentPath, origin, session.Trigger);
                await RecordHeldAsync(session, platform, result.Identity, ct).ConfigureAwait(false);
                // The user paused while this acquire was in flight: end it as the pause ended the rest.
                if (IsPaused(session.OwnerSid) && session.HoldsLock)
                {
                    await EndSessionAsync(session, ct).ConfigureAwait(false);
                }
            }
            else if (result is { Reason: AcquireFailureReason.TransportOrUnknown } && session.HasWrites
                && session.TransientAcquireFailures < MaxTransientAcquireRetries)
            {
                // The path resolves but the server has not caught up; retry rather than giving up.
                session.AcquireFailedTransiently(_clock.GetUtcNow());
                _log.LogInformation("Could not lock {Path} yet ({Detail}); retrying ({Attempt} of {Max})",
                    session.DocumentPath, result.Detail ?? "no detail",
                    session.TransientAcquireFailures, MaxTransientAcquireRetries);
            }
            else
            {
                session.Failed($"{result?.Reason}: {result?.Detail}");
                _log.LogWarning("Could not lock {Path}: {Reason} ({Detail}). It stays unlocked for this session",
                    session.DocumentPath, result?.Reason, result?.Detail ?? "no detail");

                // Only a colleague's checkout is told to the user, because only that one makes a
                // sync conflict likely.
                if (result?.Reason == AcquireFailureReason.AlreadyLockedByOther)
                {
                    await _notifier.NotifyAsync(new LatchNotification(
                        NotificationSeverity.Warning,
                        session.OwnerSid,
                        session.DocumentPath,
                        "Someone else has this file checked out",
                        "Your changes will save locally, but you may hit a conflict. " + result.Detail), ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Fail open: the document stays unlocked rather than blocked.
            _log.LogError(ex, "Acquire failed for {Path}; continuing unlocked", session.DocumentPath);
            session.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Periodic maintenance: ends sessions whose document has closed or gone quiet and advances each
    /// session according to its state.
    /// </summary>
    /// <remarks>
    /// A session ends on close once its sidecar has been gone for the grace period.
    /// </remarks>
    public async Task TickAsync(CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        // This counter is not synchronised, so it assumes ticks are not run concurrently. With
        // CensusEveryTicks at 150, the census is logged on every 150th tick and only when sessions
        // exist.
        if (++_ticksSinceCensus >= CensusEveryTicks)
        {
            _ticksSinceCensus = 0;
            if (!_sessions.IsEmpty)
            {
                var census = string.Join(", ", _sessions.Values
                    .GroupBy(s => s.State)
                    .OrderByDescending(g => g.Count())
                    .Select(g => $"{g.Key}={g.Count()}"));
                var oldest = _sessions.Values.Min(x => (DateTimeOffset?)x.StartedAt);
                _log.LogInformation("Sessions: {Count} ({Census}); oldest {Age}",
                    _sessions.Count, census, oldest is { } o ? now - o : TimeSpan.Zero);
            }
        }

        // The values are copied first because the loop removes entries as it goes.
        foreach (var session in _sessions.Values.ToList())
        {
            try
            {
                // The close grace applies only in these states. A session in Acquiring,
                // AwaitingUpload or Declined with a closed sidecar is handled by its own case
                // below, never ended twice.
                if (session is { SidecarOpen: false, SidecarGoneSince: { } gone }
                    && now - gone >= _options.SidecarCloseGrace
                    && session.State is SessionState.Observed or SessionState.OfferPending or SessionState.Held or SessionState.HeldDirty)
                {
                    // The close is marked handled before ending, so a session that EndSessionAsync
                    // leaves in place (such as one now AwaitingUpload) does not hit this branch
                    // again on later ticks.
                    session.SidecarCloseHandled();
                    await EndSessionAsync(session, ct).ConfigureAwait(false);
                    continue;
                }

                switch (session.State)
                {
                    case SessionState.Held or SessionState.HeldDirty:
                        await TickHeldAsync(session, now, ct).ConfigureAwait(false);
                        break;

                    case SessionState.AwaitingUpload or SessionState.AwaitingUploadStalled:
                        await TickAwaitingUploadAsync(session, now, ct).ConfigureAwait(false);
                        break;

                    // Observed (deferred acquire) retires once quiescent, reclaiming the session entirely.
                    case SessionState.Observed:
                    {
                        // Nothing was ever locked, so a vanished file (an application's temp file) ends
                        // the deferral at once.
                        if (session.DeferringSince is not null && !_localFiles.Exists(session.DocumentPath!))
                        {
                            _log.LogDebug(
                                "{Path} no longer exists locally; abandoning its deferred lock (an application's temp file)",
                                session.DocumentPath);
                            _sessions.TryRemove(session.Key, out _);
                            break;
                        }

                        // The deferral timeout is checked before the retry below, so a path that
                        // never resolves is abandoned even while writes keep it busy.
                        if (session.HasWrites && session.DeferringSince is { } since
                            && now - since >= _options.AcquireDeferralTimeout)
                        {
                            await OnDeferralExhaustedAsync(session, now - since, ct).ConfigureAwait(false);
                            break;
                        }

                        // Deferred as non-resident: retry rather than waiting for quiescence - the
                        // write that interrupted the first attempt won't itself fire another event.
                        if (session.HasWrites && !session.IsQuiescent(now, _options.QuiescenceWindow)
                            && ShouldRetryAcquire(session, now))
                        {
                            await AcquireAsync(session, LockOrigin.AllowlistedEditor, ct).ConfigureAwait(false);
                            break;
                        }

                        // A quiet session is dropped even without writes: an Observed session that
                        // got no lock has nothing to release.
                        if (session.IsQuiescent(now, _options.QuiescenceWindow)) _sessions.TryRemove(session.Key, out _);
                        break;
                    }

                    case SessionState.OfferPending:
                        // Within its timeout an offer stays until the document has been idle for the
                        // user-granted idle window.
                        if (now - session.StateSince < _options.OfferTimeout)
                        {
                            if (session.IsQuiescent(now, _options.UserGrantedLockIdleTimeout)) _sessions.TryRemove(session.Key, out _);
                            break;
                        }
                        _log.LogWarning(
                            "Lock offer for {Path} went unanswered for {Age}; abandoning it. {Count} save(s) were suppressed while it stood.",
                            session.DocumentPath, now - session.StateSince, session.SuppressedSaves);
                        _sessions.TryRemove(session.Key, out _);
                        break;

                    case SessionState.Declined
                        when session.IsQuiescent(now, _options.UserGrantedLockIdleTimeout)
                        || (session is { SidecarOpen: false } &&
                            session.SidecarGoneSince is { } declineGone
                            && now - declineGone >= _options.SidecarCloseGrace):
                        // A declined session is swept once the document is idle or closed.
                        _log.LogInformation("Declined session for {Path} has ended; the next edit will be asked about afresh", session.DocumentPath);
                        _sessions.TryRemove(session.Key, out _);
                        break;

                    case SessionState.Acquiring:
                        // Backstop for an acquisition that never completes; it carries the suppressed count.
                        if (now - session.StateSince >= _options.AcquireTimeout)
                        {
                            _log.LogWarning(
                                "Acquisition of {Path} has been in flight for {Age} and will be written off. {Count} save(s) were suppressed while it stood.",
                                session.DocumentPath, now - session.StateSince, session.SuppressedSaves);
                            session.Failed($"acquisition did not complete within {_options.AcquireTimeout}");
                        }
                        break;

                    case SessionState.Completed:
                    case SessionState.Failed:
                    case SessionState.IdentityLost:
                    case SessionState.AgentLost:
                        _sessions.TryRemove(session.Key, out _);
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The session is marked failed so it is swept on the next tick. Because of the
                // per-session try, one bad session does not stop the others from ticking.
                _log.LogError(ex, "Tick failed for {Path}; failing open", session.DocumentPath);
                session.Failed(ex.Message);
            }
        }
    }

    private async Task OnDeferralExhaustedAsync(EditSession session, TimeSpan waited, CancellationToken ct)
    {
        _log.LogError(
            "Gave up locking {Path} after {Minutes:n0} minutes of it never resolving on the server; this document is NOT protected",
            session.DocumentPath, waited.TotalMinutes);

        // Retire the session rather than leaving it running an unbounded background poll.
        _sessions.TryRemove(session.Key, out _);

        await _notifier.NotifyAsync(new LatchNotification(
            NotificationSeverity.Warning,
            session.OwnerSid,
            session.DocumentPath,
            "Latch could not lock this file",
            "It has not appeared on the server, so your colleagues are not being told you are editing it. " +
            "Your changes are safe locally; check your sync client."), ct).ConfigureAwait(false);
    }

    private static bool ShouldRetryAcquire(EditSession session, DateTimeOffset now)
    {
        // Retries are spaced at least 2 s apart. A session never attempted counts as due.
        return session.LastAcquireAttemptAt is not { } last || now - last >= TimeSpan.FromSeconds(2);
    }

    private async Task TickHeldAsync(EditSession session, DateTimeOffset now, CancellationToken ct)
    {
        // User-granted locks wait on the longer idle window, because they came from an explicit
        // answer rather than from a known editor.
        var window = session.Origin == LockOrigin.UserGranted ? _options.UserGrantedLockIdleTimeout : _options.QuiescenceWindow;
        if (session.IsQuiescent(now, window))
        {
            await EndSessionAsync(session, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ends a session: discards, checks in, or begins waiting for the upload, depending on what it holds.
    /// </summary>
    private async Task EndSessionAsync(EditSession session, CancellationToken ct)
    {
        if (!session.HoldsLock)
        {
            // Nothing on the server to check in or release: dropping the session is the whole job.
            if (session.HasWrites)
            {
                _log.LogWarning(
                    "Session for {Path} ended in state {State} with saves but no lock ever held; those edits were not protected",
                    session.DocumentPath, session.State);
            }
            _sessions.TryRemove(session.Key, out _);
            return;
        }

        // This runs before any release is attempted. A held lock with no agent is left held and
        // marked AgentLost, and the next tick then drops it from _sessions.
        if (_platforms.For(session.OwnerSid) is null)
        {
            await OnAgentLostAsync(session, ct).ConfigureAwait(false);
            return;
        }

        // A locked session that never saw a write has nothing to check in: the checkout is discarded.
        if (!session.HasWrites)
        {
            await ReleaseAsync(session, ReleaseMode.Discard, ct).ConfigureAwait(false);
            return;
        }

        // Platforms without upload confirmation get a check-in straight away: there is nothing to wait for.
        if (_platforms.For(session.OwnerSid)?.RequiresUploadConfirmation ?? true)
        {
            session.BeginAwaitingUpload(_clock.GetUtcNow());
            _log.LogInformation(
                "Awaiting upload for {Path} (local {LocalSize} bytes; baseline cTag {CTag} size {Size}, writesSinceAcquire={Writes})",
                session.DocumentPath,
                _localFiles.GetSize(session.DocumentPath),
                session.AcquiredIdentity?.CTag,
                session.AcquiredIdentity?.Size,
                session.HasWritesSinceAcquire);
            return;
        }

        await ReleaseAsync(session, ReleaseMode.CheckIn, ct).ConfigureAwait(false);
    }

    private async Task TickAwaitingUploadAsync(EditSession session, DateTimeOffset now, CancellationToken ct)
    {
        var acquired = session.AcquiredIdentity;
        if (acquired is null)
        {
            session.Failed("awaiting upload with no acquired identity");
            return;
        }

        var platform = _platforms.For(session.OwnerSid);
        if (platform is null)
        {
            await OnAgentLostAsync(session, ct).ConfigureAwait(false);
            return;
        }

        RemoteItemIdentity? current;
        try
        {
            current = await platform.GetIdentityAsync(acquired, ct).ConfigureAwait(false);
        }
        catch (AgentUnavailableException ex)
        {
            _log.LogWarning("Could not read the identity of {Path}: {Reason}", session.DocumentPath, ex.Message);
            await OnAgentLostAsync(session, ct).ConfigureAwait(false);
            return;
        }

        if (current is null || !acquired.IsSameItemAs(current))
        {
            await OnIdentityLostAsync(session, ct).ConfigureAwait(false);
            return;
        }

        session.ObserveIdentity(current);

        if (IsUploadConfirmed(session, acquired, current))
        {
            await ReleaseAsync(session, ReleaseMode.CheckIn, ct).ConfigureAwait(false);
            return;
        }

        // AwaitingUploadSince is expected to be set by BeginAwaitingUpload. Without it, none of
        // the time-based branches below can measure age, so the method only waits.
        if (session.AwaitingUploadSince is not { } since) return;

        // Now and then, check whether the path still names the held item: a save that replaced the file
        // leaves the held item behind with its old content, and no wait would resolve that.
        if (now - since >= MovedItemCheckAfter
            && (session.LastPathCheckAt is not { } at || now - at >= MovedItemCheckInterval))
        {
            session.PathChecked(now);
            RemoteItemIdentity? atPath = null;
            try
            {
                atPath = await platform.ResolveAsync(session.DocumentPath, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogDebug("Could not re-resolve {Path} while awaiting its upload: {Reason}", session.DocumentPath, ex.Message);
            }

            // A failed or empty resolve leaves atPath null and is not treated as a move. Only a
            // resolve that succeeds and returns a different item id counts.
            if (atPath is not null && !acquired.IsSameItemAs(atPath))
            {
                _log.LogWarning(
                    "The item Latch locked for {Path} was moved aside by the application's save: that path now names a different item ({NewItem}, {NewSize} bytes) and the held item ({OldItem}) still has its old content. Releasing the held item; the saved content is on the server as the new item",
                    session.DocumentPath, atPath.ItemId, atPath.Size, acquired.ItemId);
                // This is an automatic discard, so ReleaseAsync still turns it into a check-in if
                // the held item's cTag has changed.
                await ReleaseAsync(session, ReleaseMode.Discard, ct).ConfigureAwait(false);
                return;
            }
        }

        // The stall notice fires once: UploadStalled moves the state out of AwaitingUpload, and
        // the stalled branch below measures from the same AwaitingUploadSince. So
        // StalledLockResolutionTimeout counts from the start of the wait, not from the stall. It
        // must be longer than UploadConfirmationTimeout for the user to get any time to answer.
        if (session.State == SessionState.AwaitingUpload
            && now - since >= _options.UploadConfirmationTimeout)
        {
            session.UploadStalled();
            _log.LogWarning(
                "Upload for {Path} has not been confirmed in {Age}; treating it as stalled. The checkout is still held and the user has been asked to check in anyway or discard. Baseline cTag {OldCTag} size {OldSize}; server now cTag {NewCTag} size {NewSize}; local {LocalSize}; writesSinceAcquire={Writes}.",
                session.DocumentPath, now - since,
                acquired.CTag, acquired.Size,
                session.CurrentIdentity?.CTag, session.CurrentIdentity?.Size,
                _localFiles.GetSize(session.DocumentPath), session.HasWritesSinceAcquire);

            // Tell the user why the file stays checked out, and that they can choose.
            await _notifier.NotifyAsync(new LatchNotification(
                NotificationSeverity.Action,
                session.OwnerSid,
                session.DocumentPath,
                "Your changes haven't reached the server",
                "The file is still checked out and your colleagues can't edit it. " +
                "Check your sync client, then choose Check in anyway or Discard checkout."), ct).ConfigureAwait(false);
            return;
        }

        // A stall left unanswered is resolved by checking in, so colleagues are not left blocked.
        if (session.State == SessionState.AwaitingUploadStalled
            && now - since >= _options.StalledLockResolutionTimeout)
        {
            _log.LogWarning(
                "Upload for {Path} has been stalled {Age} with no answer; checking in to release the checkout rather than leaving colleagues blocked. {Count} save(s) were suppressed while it stood.",
                session.DocumentPath, now - since, session.SuppressedSaves);
            await ReleaseAsync(session, ReleaseMode.CheckIn, ct).ConfigureAwait(false);

            // A check-in the user did not ask for is announced, where the options ask for it.
            if (session.State == SessionState.Completed && _options.NotifyOnStalledCheckIn)
            {
                var name = WindowsPath.GetFileName(session.DocumentPath);
                // The suffix is passed so ForTitle can size the name around it, then it is
                // appended. The returned title therefore does not already include it.
                var title = NotificationText.ForTitle(name, " has been checked in") + " has been checked in";
                await _notifier.NotifyAsync(new LatchNotification(
                    NotificationSeverity.Warning,
                    session.OwnerSid,
                    session.DocumentPath,
                    title,
                    $"Your changes to {name} hadn't reached the server, so Latch checked it in rather than leave it locked for colleagues. This PC still has them. Check your sync client, then save again to check it out."), ct).ConfigureAwait(false);
            }
        }
    }

    private Task OnAgentLostAsync(EditSession session, CancellationToken ct)
    {
        session.AgentLost("owning user's agent is no longer available; lock left held");

        // Deliberately no notification: the agent is gone because the owner signed out or the workstation
        // restarted, and there is no one to tell.
        _log.LogWarning("Agent for {Sid} went away while holding {Path}; the lock stays until they sign in again", session.OwnerSid, session.DocumentPath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Decides whether a spotted upload counts as the held edit having landed.
    /// </summary>
    /// <remarks>
    /// A changed cTag is decisive and is checked first. With writes since the lock was taken, an unchanged
    /// cTag confirms only when the server's size and timestamp match the local file to the second;
    /// without such writes, a matching size confirms.
    /// </remarks>
    private bool IsUploadConfirmed(EditSession session, RemoteItemIdentity acquired, RemoteItemIdentity current)
    {
        var localSize = _localFiles.GetSize(session.DocumentPath);

        // A changed cTag confirms even when the server size differs from the local file, because
        // the server is taken to have caught up with some later state.
        if (acquired.ContentDiffersFrom(current))
        {
            _log.LogInformation(
                "Upload confirmed for {Path} by CONTENT-MOVED: cTag {OldCTag}->{NewCTag}, size {OldSize}->{NewSize}, local {LocalSize}, writesSinceAcquire={Writes}",
                session.DocumentPath, acquired.CTag, current.CTag, acquired.Size, current.Size, localSize, session.HasWritesSinceAcquire);
            return true;
        }

        // With writes since the lock was taken, only a timestamp match confirms an unchanged cTag.
        if (session.HasWritesSinceAcquire)
        {
            if (MatchesLocalFile(session, current, localSize))
            {
                _log.LogInformation(
                    "Upload confirmed for {Path} by TIMESTAMP-MATCH: server {ServerTime} and local write time agree to the second, size {Size}, cTag unchanged at {CTag} (the upload landed before the checkout, so content could never appear to move)",
                    session.DocumentPath, current.LastModified, current.Size, current.CTag);
                return true;
            }

            return false;
        }

        // A null local size, such as a missing file, never confirms by size. The session waits
        // until the stall timeout instead.
        var confirmed = localSize is { } ls && current.Size == ls;
        if (confirmed)
        {
            _log.LogInformation(
                "Upload confirmed for {Path} by SIZE-MATCH: server {ServerSize} == local {LocalSize}, cTag unchanged at {CTag}",
                session.DocumentPath, current.Size, localSize, current.CTag);
        }
        return confirmed;
    }

    private bool MatchesLocalFile(EditSession session, RemoteItemIdentity current, long? localSize)
    {
        // Size must match exactly and the server must report LastModified. Without either, this
        // path cannot confirm, and the wait falls to the timeouts.
        if (localSize is not { } size || current.Size != size || current.LastModified is not { } serverTime)
        {
            return false;
        }

        if (_localFiles.GetLastWriteTimeUtc(session.DocumentPath) is not { } localTime)
        {
            return false;
        }

        // Compared to the second: the two clocks disagree at the fractional level.
        return ToSecond(serverTime) == ToSecond(localTime);
    }

    /// <summary>
    /// Truncates a timestamp to whole seconds for comparison across clocks that disagree at the
    /// fractional level.
    /// </summary>
    private static DateTime ToSecond(DateTimeOffset value)
    {
        var utc = value.UtcDateTime;
        // This truncates rather than rounds. For example, ticks 12_345_678_901 become
        // 12_340_000_000, that is 1234.5678901 s to 1234 s. Two times either side of a
        // whole-second boundary can therefore differ by one even when only milliseconds apart.
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    private async Task OnIdentityLostAsync(EditSession session, CancellationToken ct)
    {
        session.IdentityLost("server item identity changed; checkout void");

        _log.LogWarning("Item identity changed for {Path}; the checkout is void. Acquired {Acquired}",
            session.DocumentPath, session.AcquiredIdentity?.ItemId);

        // The user has something to act on, hence Action rather than Warning.
        await _notifier.NotifyAsync(new LatchNotification(
            NotificationSeverity.Action,
            session.OwnerSid,
            session.DocumentPath,
            "This file's check-out was lost",
            "The application replaced the file rather than editing it, so the server treated it as a new file. " +
            "The check-out is gone and earlier versions may not be recoverable."), ct).ConfigureAwait(false);

        await ForgetHeldAsync(session, ProtectionOutcome.CheckOutLost, ct).ConfigureAwait(false);
    }

    /// <summary>Checks the session's item in at the user's request.</summary>
    /// <remarks>
    /// <see cref="DiscardAsync"/> is the other answer.
    /// </remarks>
    public async Task CheckInAnywayAsync(string ownerSid, string documentPath, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(new SessionKey(ownerSid, documentPath), out var session)) return;
        await ReleaseAsync(session, ReleaseMode.CheckIn, ct).ConfigureAwait(false);
    }

    /// <summary>Discards the session's checkout at the user's request.</summary>
    public async Task DiscardAsync(string ownerSid, string documentPath, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(new SessionKey(ownerSid, documentPath), out var session)) return;
        await ReleaseAsync(session, ReleaseMode.Discard, ct, userRequested: true).ConfigureAwait(false);
    }

    private async Task ReleaseAsync(EditSession session, ReleaseMode mode, CancellationToken ct,
        bool userRequested = false)
    {
        var acquired = session.AcquiredIdentity;
        if (acquired is null)
        {
            session.Failed("release requested with no acquired identity");
            return;
        }

        var platform = _platforms.For(session.OwnerSid);
        if (platform is null)
        {
            await OnAgentLostAsync(session, ct).ConfigureAwait(false);
            return;
        }

        // Identity is checked inside the release itself, not only at the last tick, because time
        // passes between awaits. If GetIdentityAsync throws anything other than
        // AgentUnavailableException, the outer catch fails the session and notifies the user.
        session.BeginRelease();
        try
        {
            // Re-verify identity immediately before release: if the server's item no longer matches what we
            // acquired, releasing now would act on a different item than intended. Treat a mismatch the same
            // as a lost identity.
            RemoteItemIdentity? current;
            try
            {
                current = await platform.GetIdentityAsync(acquired, ct).ConfigureAwait(false);
            }
            catch (AgentUnavailableException ex)
            {
                _log.LogWarning("Could not re-verify {Path} before release: {Reason}", session.DocumentPath, ex.Message);
                await OnAgentLostAsync(session, ct).ConfigureAwait(false);
                return;
            }

            if (current is null || !acquired.IsSameItemAs(current))
            {
                await OnIdentityLostAsync(session, ct).ConfigureAwait(false);
                return;
            }

            // A discard the user did not ask for must not throw away content that changed on the server
            // while held: unless the cTag is known to be unchanged, check in instead.
            if (mode == ReleaseMode.Discard && !userRequested
                && (acquired.CTag is null || current.CTag is null
                    || !string.Equals(acquired.CTag, current.CTag, StringComparison.Ordinal)))
            {
                _log.LogWarning(
                    "Not discarding {Path}: its content changed on the server while Latch held it (cTag {OldCTag} -> {NewCTag}) although no save was seen locally. Checking in instead, because discarding would throw that change away",
                    session.DocumentPath, acquired.CTag, current.CTag);
                mode = ReleaseMode.CheckIn;
            }

            var comment = mode == ReleaseMode.CheckIn ? "Checked in by Latch" : null;
            await platform.ReleaseAsync(acquired, mode, comment, ct).ConfigureAwait(false);

            session.Completed();
            _log.LogInformation("Released {Path} ({Mode})", session.DocumentPath, mode);
            await ForgetHeldAsync(session,
                mode == ReleaseMode.CheckIn ? ProtectionOutcome.CheckedIn : ProtectionOutcome.Discarded,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Release failed for {Path}", session.DocumentPath);
            session.Failed(ex.Message);

            await _notifier.NotifyAsync(new LatchNotification(
                NotificationSeverity.Action,
                session.OwnerSid,
                session.DocumentPath,
                "Latch couldn't release this file",
                "It may still be checked out to you. You can check it in from SharePoint directly."), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Restart-time recovery: re-adopt and release checkouts the last instance left behind.
    /// </summary>
    /// <remarks>
    /// Each outstanding entry is resolved against the item's <i>current</i> server state rather than what
    /// the store remembers: a void checkout clears the record, a moved cTag or recorded writes check in,
    /// and anything else is discarded through <see cref="ReleaseAsync"/>.
    /// </remarks>
    public async Task<int> ReconcileOutstandingAsync(string ownerSid, CancellationToken ct = default)
    {
        IReadOnlyList<PersistedLock> outstanding;
        try
        {
            outstanding = await _lockStore.GetOutstandingForAsync(ownerSid, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The method returns 0 rather than throwing, so one user's unreadable store does not
            // stop the caller. The records stay in place and are tried again next time.
            _log.LogError(ex, "Could not read outstanding locks for {Sid}; any are still held", ownerSid);
            return 0;
        }

        if (outstanding.Count == 0) return 0;

        var platform = _platforms.For(ownerSid);
        if (platform is null)
        {
            // No agent can act yet; the records are left for a later run.
            _log.LogWarning("{Count} lock(s) outstanding for {Sid} but no agent able to act; leaving them held", outstanding.Count, ownerSid);
            return 0;
        }

        _log.LogWarning("Reconciling {Count} lock(s) left held for {Sid} by a previous run", outstanding.Count, ownerSid);

        var done = 0;
        foreach (var held in outstanding)
        {
            // A live session owns any checkout it holds, so reconciling the same path here would
            // release it while it is still in use.
            if (_sessions.ContainsKey(new SessionKey(ownerSid, held.DocumentPath)))
            {
                _log.LogInformation("Skipping {Path}: a live session already holds it", held.DocumentPath);
                continue;
            }

            // Only the item id and cTag survive a restart, so size and timestamp are null here.
            // ReleaseAsync only compares item identity and cTag, so it still works;
            // IsUploadConfirmed's size paths are never reached from this route.
            var acquired = new RemoteItemIdentity(held.ItemId, held.CTag, null, null);

            RemoteItemIdentity? current;
            try
            {
                current = await platform.GetIdentityAsync(acquired, ct).ConfigureAwait(false);
            }
            catch (AgentUnavailableException ex)
            {
                // Transient: leave the record for the next start rather than guessing at its fate.
                _log.LogWarning("Could not read {Path} while reconciling: {Reason}; leaving it held", held.DocumentPath, ex.Message);
                // The count skips this entry, so the return value counts only records that were
                // resolved, not all the records found.
                continue;
            }

            if (current is null || !acquired.IsSameItemAs(current))
            {
                _log.LogWarning("{Path} is no longer the item that was locked; the checkout is void. Clearing the record.", held.DocumentPath);
                // This throwaway session exists only to carry the owner, path and start time that
                // ForgetHeldAsync needs. It is never added to _sessions. Its Origin and
                // ProcessName are left at their defaults, so the history entry has no origin or
                // process.
                await ForgetHeldAsync(new EditSession(new SessionKey(ownerSid, held.DocumentPath), held.AcquiredAt),
                    ProtectionOutcome.CheckOutLost, ct).ConfigureAwait(false);
                done++;
                continue;
            }

            // A save shows as a cTag change; that or a recorded write means there is work to check in.
            var moved = held.CTag is null || !string.Equals(held.CTag, current.CTag, StringComparison.Ordinal);
            var mode = held.HasWrites || moved ? ReleaseMode.CheckIn : ReleaseMode.Discard;

            var session = new EditSession(new SessionKey(ownerSid, held.DocumentPath), held.AcquiredAt);
            // The write is replayed before Acquired, so that the rebuilt session reports HasWrites
            // the way the live one did. Its timestamp is the acquisition time, because the real
            // write time was not stored.
            if (held.HasWrites) session.RecordWrite(held.AcquiredAt, TriggerSource.Write);
            session.Acquired(acquired, held.AcquiredAt);

            _log.LogWarning(
                "Reconciling {Path}: held since {Since}, writes={Writes}, contentMoved={Moved} -> {Mode}",
                held.DocumentPath, held.AcquiredAt, held.HasWrites, moved, mode);

            await ReleaseAsync(session, mode, ct).ConfigureAwait(false);
            done++;
        }

        return done;
    }

    /// <summary>Persists a newly held lock so restart recovery can find it; failure is logged, not fatal.</summary>
    private async Task RecordHeldAsync(EditSession session, ISyncPlatform platform, RemoteItemIdentity identity, CancellationToken ct)
    {
        try
        {
            // AcquiredAt is expected to be set by Acquired just above; the clock is only a
            // fallback. HasWrites is recorded so restart recovery checks in rather than discards.
            await _lockStore.RecordAsync(new PersistedLock(
                session.OwnerSid, session.DocumentPath, platform.Id, identity.ItemId, identity.CTag,
                session.Origin, session.AcquiredAt ?? _clock.GetUtcNow(), session.HasWrites), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Could not record the lock on {Path}; it is held but not recoverable after a crash", session.DocumentPath);
        }
    }

    /// <summary>
    /// Removes a lock's startup-reconciliation record and records its resolution in the protection history.
    /// </summary>
    private async Task ForgetHeldAsync(EditSession session, ProtectionOutcome outcome, CancellationToken ct)
    {
        try
        {
            // The record is removed before history is written, and each step has its own catch, so
            // a failure in one never blocks the other.
            await _lockStore.RemoveAsync(session.OwnerSid, session.DocumentPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Could not clear the lock record for {Path}; it may be reported stale at next start", session.DocumentPath);
        }

        try
        {
            await _history.AppendAsync(new ProtectionEvent(
                session.OwnerSid, session.DocumentPath, outcome, session.Origin,
                session.AcquiredAt ?? session.StartedAt, _clock.GetUtcNow(), session.ProcessName), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Could not record protection history for {Path}", session.DocumentPath);
        }
    }
}
