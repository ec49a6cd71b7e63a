/*
 * Runs the service's long-lived work as a hosted background service. At start it forces a first
 * sync-root discovery, publishes the roots into the shared snapshot and logs configuration and any
 * locks left from a previous run, in that order, before any event is read. It then runs three
 * loops until the host cancels: the event pump, which classifies each captured file event and
 * hands every non-ignored outcome to the session manager; a two-second tick, which reconciles
 * sessions, rediscovers roots, rereads policy, checks which users are unprotected, pushes status
 * to each connected agent and logs capture statistics; and the pipe server. Tray commands enter
 * through HandleCommandAsync, and each one ends with a status push to that user. The watched-root
 * set held by the root watcher is shared by all three paths, through the Roots property, the
 * snapshot and the delegate handed to the detection rules.
 */
using System.Collections.Concurrent;
using Latch.Core;
using Latch.Core.Capture;
using Latch.Core.Configuration;
using Latch.Core.Detection;
using Latch.Core.Discovery;
using Latch.Core.Diagnostics;
using Latch.Core.Persistence;
using Latch.Core.Sessions;
using Latch.Ipc;

namespace Latch.Service;

/// <summary>
/// The Latch service's composition root. It wires capture, discovery, session management and IPC together.
/// </summary>
public sealed class LatchWorker : BackgroundService
{
    /// <summary>
    /// Period of the PeriodicTimer; every tick-counted throttle below is measured in these ticks,
    /// so at 5 s instead the 150-tick lines would come every 12.5 minutes.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Compared against _lastPolicyRead, which starts at construction time, so the first reread
    /// happens about a minute after the worker is built, not on the first tick.
    /// </summary>
    private static readonly TimeSpan PolicyRereadInterval = TimeSpan.FromMinutes(1);

    // One line per 150 ticks is about five minutes of standing state rather than a line on every tick.
    // The no-roots line repeats every 450 ticks, about every fifteen minutes.
    private const int HealthLineEveryTicks = 150;
    private const int NoRootsLineEveryTicks = 450;
    /// <summary>
    /// Ticks since the Debug capture-health line; reset to zero each time that line is written.
    /// </summary>
    private int _ticksSinceHealthLine;
    /// <summary>
    /// Reset by ReportIfWatchingNothing in both of its branches, and advanced by the tick only
    /// while no root is watched.
    /// </summary>
    private int _ticksSinceNoRootsLine;
    /// <summary>
    /// Advances only on ticks where the unresolved total exceeds the last reported total, so it
    /// measures time a growth has waited to be reported.
    /// </summary>
    private int _ticksSinceUnresolvedWarning;
    /// <summary>
    /// Written only from the event pump; counts dropped pathless creates or writes not attributed
    /// to a known editor and drives the 1-in-500 sampling.
    /// </summary>
    private long _unresolvedWriteSamples;
    /// <summary>
    /// Pathless creates or writes from an allowlisted editor; each one is logged, and the total is
    /// repeated in the sampled line.
    /// </summary>
    private long _unresolvedEditorWrites;

    private readonly LatchOptions _options;
    private readonly IFileEventSource _capture;
    private readonly ISyncRootProvider _syncRoots;
    private readonly SessionManager _sessions;
    private readonly LatchPipeServer _pipe;
    private readonly AgentRegistry _agents;
    private readonly SyncRootWatcher _rootWatcher;
    /// <summary>
    /// Shared with the detection rules, which ask it for a path's owner, so it must be published
    /// before the pump starts.
    /// </summary>
    private readonly WatchedRootSnapshot _watchedRoots;
    private readonly ILockStore _lockStore;
    private readonly IProtectionHistory _history;
    private readonly ILogger<LatchWorker> _log;
    private readonly ProtectionMonitor _protection;
    private readonly AgentStarter _agentStarter;
    /// <summary>
    /// Optional; when null, CheckForUpdateAsync returns at once whatever the options say.
    /// </summary>
    private readonly IReleaseManifestSource? _manifests;
    private readonly string _installedVersion;
    /// <summary>
    /// Non-null only when version resolution found a disagreement; it is logged once as a warning
    /// at startup.
    /// </summary>
    private readonly string? _versionDisagreement;
    private readonly PolicyWatcher _policy;

    /// <summary>
    /// Starts at -1 so the first tick, comparing a count of events, does not log that no new events
    /// were seen.
    /// </summary>
    private long _lastEventsSeen = -1;
    /// <summary>
    /// MinValue makes the first enabled update check due on the first tick.
    /// </summary>
    private DateTimeOffset _lastUpdateCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Last unresolved-path total that was reported, not the total seen on the previous tick.
    /// </summary>
    private long _lastPathsUnresolved;
    private long _lastRecycledProcessIds;
    private long _lastCrossUserLookups;
    private int _ticksSinceCrossUserWarning;
    private int _ticksSinceRecycledWarning;
    /// <summary>
    /// Unlike the three totals above it, this one is updated every tick, so only the growth since
    /// the previous tick is reported.
    /// </summary>
    private long _lastFileObjectEvictions;

    private DateTimeOffset _lastPolicyRead = DateTimeOffset.UtcNow;

    /// <summary>The roots currently watched. Re-discovery changes this over the service's life.</summary>
    private IReadOnlyList<SyncRoot> Roots => _rootWatcher.Current.Roots;

    public LatchWorker(
        LatchOptions options,
        IFileEventSource capture,
        ISyncRootProvider syncRoots,
        SessionManager sessions,
        LatchPipeServer pipe,
        AgentRegistry agents,
        IInteractiveSessionProvider interactiveSessions,
        WatchedRootSnapshot watchedRoots,
        ILockStore lockStore,
        IProtectionHistory history,
        ILogger<LatchWorker> log,
        IAgentLauncher agentLauncher,
        PolicyWatcher policy,
        IReleaseManifestSource? manifests = null)
    {
        // Method groups are passed rather than values, so the monitor reads the agent registry
        // live on every check.
        _protection = new ProtectionMonitor(interactiveSessions, agents.CanAct, agents.LicenceProblem);

        _policy = policy;
        // The current time is the start the AtServiceStart window is measured from, matching the
        // startup log line.
        _agentStarter = new AgentStarter(options, agentLauncher, DateTimeOffset.UtcNow, null, log);
        _manifests = manifests;
        (_installedVersion, _versionDisagreement) = InstalledVersion.Resolve();
        _options = options;
        _capture = capture;
        _syncRoots = syncRoots;
        // Only a delegate is stored, so construction discovers nothing; the first discovery is the
        // forced Refresh in ExecuteAsync.
        _rootWatcher = new SyncRootWatcher(() => syncRoots.Discover(), interval: options.SyncRootRefreshInterval);
        _sessions = sessions;
        _pipe = pipe;
        _agents = agents;
        _watchedRoots = watchedRoots;
        _lockStore = lockStore;
        _history = history;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribed before the pipe server is started at the end of this method, so no disconnect
        // goes unhandled; the agent's registry entry is removed on disconnect.
        _pipe.UserDisconnected += sid =>
        {
            _agents.Remove(sid);
            _log.LogInformation("Agent for {Sid} disconnected", sid);
        };

        // Populate the snapshot BEFORE taking the first event, so the first classification sees the current roots.
        _rootWatcher.Refresh(force: true);
        // Lists the roots from the forced discovery, one line per root.
        foreach (SyncRoot root in Roots)
        {
            _log.LogInformation("Watching {Path} ({Provider})", root.LocalPath, root.ProviderId);
        }
        // Runs before publishing, so an empty start is reported even when nothing was ever
        // discovered.
        ReportIfWatchingNothing();
        // The empty set is published too, so the snapshot is set before any classification.
        PublishWatchedRoots();

        _log.LogInformation("Latch {Version} starting", _installedVersion);
        if (_versionDisagreement is not null)
        {
            _log.LogWarning("{Disagreement}", _versionDisagreement);
        }

        // The third wording is chosen whenever the check is off and policy does not explicitly
        // disable it.
        _log.LogInformation(
            "Update check: {State}. Latch never applies an update: it reports one so an administrator can deploy the MSI the way they deployed this one",
            _options.UpdateCheckEnabled
                ? $"every {_options.UpdateCheckInterval.TotalHours:N0}h from {_options.UpdateCheckUrl}, a plain GET sending nothing about this machine"
                : _options.Policy.DisableUpdateCheck is true ? "disabled by administrator policy" : "disabled (UpdateCheckUrl is empty)");

        // The switch's default arm covers every value other than AtServiceStart and Always.
        _log.LogInformation(
            "AgentAutoStart={Policy}: {Meaning}",
            _options.EffectiveAgentAutoStart,
            _options.EffectiveAgentAutoStart switch
            {
                AgentAutoStart.AtServiceStart =>
                    $"an agent is started for signed-in users who have none, but only within {AgentStarter.StartupWindow.TotalMinutes:N0} minutes of this service starting",
                AgentAutoStart.Always => "an agent is started for any signed-in user who has none, at any time",
                _ => "a user signed in with no agent is reported but NOT helped; after an upgrade they stay unprotected until they log off",
            });

        // Warns only when the estate mode came from options and not from administrator policy; a
        // policy-set value is taken as deliberate and not warned about.
        if (_options.OfficeFormatPolicy == OfficeFormatPolicy.LockNoCoAuthoringEstate && _options.Policy.OfficeFormatPolicy is null)
        {
            _log.LogWarning(
                "OfficeFormatPolicy=LockNoCoAuthoringEstate: .docx/.xlsx/.pptx WILL be locked. This is correct only where no user has a Microsoft 365 Office licence. " +
                "If any do, Latch may lock a file Office is concurrently co-authoring.");
        }

        // BEFORE the pump starts, so nothing is locked or checked out while this is being read. A failure is
        // reported in place of a list rather than allowed to fault the worker.
        await ReportOutstandingLocksAsync(stoppingToken).ConfigureAwait(false);

        // Paths come through a delegate, so rules built once here see every later rediscovery
        // without being rebuilt.
        var rules = new DetectionRules(
            _options,
            new SidecarRegistry(_options.SidecarConventions),
            () => _rootWatcher.Current.Paths,
            _watchedRoots.OwnerOf);

        // The event pump, the periodic tick and the pipe server run until the host cancels.
        await Task.WhenAll(PumpEventsAsync(rules, stoppingToken), TickAsync(stoppingToken), _pipe.RunAsync(stoppingToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs until cancellation or the end of the capture stream; every outcome ends with a log
    /// line, so detection never stops silently.
    /// </summary>
    private async Task PumpEventsAsync(DetectionRules rules, CancellationToken ct)
    {
        try
        {
            // Running off the end of the stream below means the capture source could not be rebuilt. Say so:
            // otherwise Latch stops detecting anything while the service keeps running as if it were healthy.
            await foreach (FileEvent evt in _capture.ReadAsync(ct).ConfigureAwait(false))
            {
                // Classification runs for every event, including kinds that LogInterestingIgnore
                // later discards.
                DetectionOutcome outcome = rules.Classify(evt);
                // Ignored events never reach the session manager; they are only candidates for
                // diagnostic logging.
                if (outcome.Kind == DetectionOutcomeKind.Ignore)
                {
                    LogInterestingIgnore(evt, outcome);
                }
                else
                {
                    try
                    {
                        // The push follows the handling so the agent sees the session state this
                        // event produced, and only when the event carries a user SID.
                        await _sessions.HandleAsync(outcome, ct).ConfigureAwait(false);
                        if (evt.UserSid is { } sid)
                        {
                            await PushStatusAsync(sid, ct).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // One event's failure must not end the pump, which every user's detection
                        // depends on.
                        _log.LogError(ex, "Handling {Kind} on {Path} failed", evt.Kind, outcome.DocumentPath);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the host or the stream ends the pump without any log line.
            return; // Normal shutdown.
        }
        catch (Exception ex)
        {
            // Any other exception from reading the stream or classifying an event ends detection
            // for every user, hence Critical.
            _log.LogCritical(ex, "Event capture stopped; Latch is no longer detecting edits");
            return;
        }

        // Reached only when the stream completed on its own; a stream ended by cancellation is not
        // reported.
        if (!ct.IsCancellationRequested)
        {
            _log.LogCritical("Event capture ended and could not be rebuilt; Latch is no longer detecting edits");
        }
    }

    /// <summary>
    /// Publish the current roots into the shared snapshot. Called at startup and after every change.
    /// </summary>
    private void PublishWatchedRoots() => _watchedRoots.Set(Roots.Select(r => (r.LocalPath, r.OwnerSid)));

    /// <summary>
    /// Re-read administrator policy on a throttle, so a policy change takes effect without restarting the service.
    /// </summary>
    private void RereadPolicy()
    {
        // Throttled against wall-clock time rather than ticks, so a slow tick does not stretch the
        // interval.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (now - _lastPolicyRead < PolicyRereadInterval)
        {
            return;
        }

        // Stamped before the refresh, so a failing read is retried a full interval later rather
        // than on every two-second tick.
        _lastPolicyRead = now;

        try
        {
            // initial is passed as false, separating this reread from the first policy read.
            _policy.Refresh(initial: false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Re-reading administrator policy failed; the policy in force is unchanged");
        }
    }
    /// <summary>
    /// Run one due rediscovery and publish the new set.
    ///
    /// Swallows its own failures: the previous roots stay watched, so a failing discovery must not be able to
    /// stop detection, and this runs on the 2 s tick.
    /// </summary>
    private void RediscoverRoots()
    {
        // A zero or negative interval disables rediscovery entirely; the forced startup refresh is
        // then the only discovery.
        if (_options.SyncRootRefreshInterval <= TimeSpan.Zero)
        {
            return;
        }

        SyncRootRefreshResult result;
        try
        {
            // Not forced, so the watcher itself decides whether a discovery is due and reports
            // NotDue when it is not.
            result = _rootWatcher.Refresh();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sync-root re-discovery failed; the previous set stays watched");
            return;
        }

        // Failed, DiscoveredNothing, Unchanged and NotDue all leave the watched set as it was, so
        // they return before publishing; only a real change reaches the publish below.
        switch (result.Outcome)
        {
            // The failure count comes from the watcher, so it is cumulative across the service's
            // life.
            case SyncRootRefreshOutcome.Failed:
                _log.LogWarning(
                    "Sync-root discovery failed ({Count} failure(s) so far); the previously discovered roots stay watched",
                    _rootWatcher.DiscoveryFailures);
                return;

            // An empty result is discarded rather than applied, so a transient empty read cannot
            // drop every watched root at once.
            case SyncRootRefreshOutcome.DiscoveredNothing:
                _log.LogWarning(
                    "Sync-root discovery returned nothing while {Held} root(s) are watched, so it was discarded " +
                    "({Count} time(s) so far). A run of these alongside no locks means the registry is repeatedly " +
                    "unreadable.",
                    Roots.Count,
                    _rootWatcher.DiscoveriesReturningNothing);
                return;

            case SyncRootRefreshOutcome.Unchanged:
            case SyncRootRefreshOutcome.NotDue:
                // These roots are still watched; they are dropped only after the watcher's run of
                // consecutive misses, which then appear in Removed.
                foreach (var root in result.AwaitingConfirmation)
                {
                    _log.LogDebug(
                        "Sync root {Path} was not discovered this time; keeping it until it has been absent {Misses} consecutive times",
                        root.LocalPath, SyncRootWatcher.DefaultMissesBeforeDrop);
                }
                return;
        }

        // Reached for any outcome the switch does not return on, so the snapshot and the detection
        // delegate agree before the changes are logged.
        PublishWatchedRoots();

        foreach (var root in result.Added)
        {
            _log.LogInformation("Now watching {Path} ({Provider}) -- discovered after startup", root.LocalPath, root.ProviderId);
        }

        foreach (var root in result.Removed)
        {
            _log.LogInformation(
                "No longer watching {Path}: absent from {Misses} consecutive discoveries",
                root.LocalPath, SyncRootWatcher.DefaultMissesBeforeDrop);
        }

        foreach (var change in result.OwnerChanges)
        {
            _log.LogWarning(
                "Sync root {Path} changed owner from {Before} to {After}. This is what the ForeignUserRoot guard compares an event's user against.",
                change.LocalPath, change.Before ?? "<unknown>", change.After ?? "<unknown>");
        }

        // A change that emptied the set is reported at once, without waiting for the 450-tick
        // repeat.
        if (Roots.Count == 0)
        {
            ReportIfWatchingNothing();
        }
    }
    /// <summary>
    /// Say, repeatedly, that there is nothing to watch: with no sync root Latch locks NOTHING, for everybody on
    /// the machine, silently.
    /// </summary>
    private void ReportIfWatchingNothing()
    {
        // A watched set resets the counter, so a later loss of all roots waits a full repeat
        // period from that point.
        if (Roots.Count > 0)
        {
            _ticksSinceNoRootsLine = 0;
            return;
        }

        // Reset before logging, so the tick reaches the next report 450 ticks later, every 900 s
        // at two seconds a tick.
        _ticksSinceNoRootsLine = 0;
        _log.LogError(
            "NO WATCHED ROOTS: discovery found no synced libraries, so Latch will lock NOTHING for anybody on " +
            "this machine. Likely causes, in order: nobody has synced a SharePoint library on this machine yet; " +
            "the libraries are mounted only as 'Add shortcut to OneDrive' (which registers no sync root -- see " +
            "LibraryBindingSource); or SyncRootManager could not be read. Latch re-reads the roots every {Interval}, " +
            "so a library synced from now on is picked up without a restart and this line stops.",
            _options.SyncRootRefreshInterval <= TimeSpan.Zero ? "restart (re-discovery is disabled)" : $"{_options.SyncRootRefreshInterval.TotalSeconds:N0}s");
    }
    /// <summary>Compare this version with the `latest` the feed reports, on a throttle, and say so in the log.</summary>
    private async Task CheckForUpdateAsync(CancellationToken ct)
    {
        // Both a manifest source and enabled options are required before anything is fetched.
        if (_manifests is null || !_options.UpdateCheckEnabled)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (now - _lastUpdateCheck < _options.UpdateCheckInterval)
        {
            return;
        }

        // Stamped before the fetch, so the next attempt waits a full interval whatever this fetch
        // returns.
        _lastUpdateCheck = now;

        ReleaseManifest? manifest = await _manifests.FetchAsync(ct).ConfigureAwait(false);
        // Only a non-null notice is logged; a null result from Describe leaves the log unchanged.
        string? notice = UpdateCheck.Describe(manifest, _installedVersion);
        if (notice is not null)
        {
            _log.LogWarning("{Notice}", notice);
        }
    }
    /// <summary>
    /// Detects users who are signed in but not protected and says so. Called on the 2s tick, so a user who signs
    /// out or whose agent exits is reported here rather than only on their next edit.
    /// </summary>
    private void ReportProtectionGaps()
    {
        // If the check throws, this tick reports no gaps and starts no agents; the next tick tries
        // again.
        try
        {
            _protection.Check();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not determine which users are signed in");
            return;
        }

        // Only users who became unprotected since the previous check are logged, so a standing gap
        // is logged once, not every tick.
        foreach (var gap in _protection.NewlyUnprotected)
        {
            _log.LogError("UNPROTECTED: {Sid} is {Reason}", gap.UserSid, gap.Reason);
        }

        foreach (var recovered in _protection.Recovered)
        {
            _log.LogInformation("Protection restored for {Sid}: an agent is able to act again", recovered);
            // Each recovered user is passed to the starter's Forget as well as being logged.
            _agentStarter.Forget(recovered);
        }

        // Every tick, for every tracked user, not only NewlyUnprotected.
        _agentStarter.Consider(_protection.Current.Select(u => u.UserSid));
    }

    /// <summary>
    /// Log an ignored create or write: always when it has no resolvable path, and at Debug when it lies inside a
    /// watched root.
    /// </summary>
    private void LogInterestingIgnore(FileEvent e, DetectionOutcome outcome)
    {
        // Only creates and writes identify a checkout candidate.
        if (e.Kind is not (FileEventKind.Create or FileEventKind.Write))
        {
            // Deletes, renames and other kinds return here without any logging.
            return;
        }

        // An empty path is treated like a missing one, since neither can be placed in a root.
        string? path = e.EffectivePath;
        if (string.IsNullOrEmpty(path))
        {
            // An allowlisted editor's pathless write is logged every time, because it may be a
            // save Latch failed to lock.
            if (e.ProcessName is { } editor && _options.IsKnownEditor(editor))
            {
                _unresolvedEditorWrites++;
                _log.LogWarning(
                    "MISSED-SAVE-CANDIDATE: dropped a {Kind} with no resolvable path from an allowlisted editor " +
                    "({N} so far): raw '{Raw}' by {Process} (pid {Pid})",
                    e.Kind, _unresolvedEditorWrites, e.RawPath ?? "<none>", editor, e.ProcessId);
            }
            else if ((++_unresolvedWriteSamples) <= 1 || _unresolvedWriteSamples % 500 == 0)
            {
                _log.LogWarning(
                    "Dropped a {Kind} with no resolvable path (sample {N}; editor-attributed total {EditorCount}): raw '{Raw}' by {Process} (pid {Pid})",
                    e.Kind, _unresolvedWriteSamples, _unresolvedEditorWrites,
                    e.RawPath ?? "<none>", e.ProcessName ?? "<unknown>", e.ProcessId);
            }
            return;
        }

        // Events outside every watched root are dropped silently; only in-root ignores can explain
        // a missed lock.
        bool inRoot = Roots.Any(r => WindowsPath.IsWithin(r.LocalPath, path));
        if (!inRoot)
        {
            return;
        }

        // Checked before building either message, so the owner lookup below costs nothing when
        // Debug is off.
        if (!_log.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        // For a foreign-root ignore the event's user and the root's owner are logged side by side,
        // the two values the guard compared.
        if (outcome.Reason == IgnoreReason.ForeignUserRoot)
        {
            _log.LogDebug(
                "Ignored {Kind} on {Path} by {Process}: {Reason}; event user {UserSid}, root owned by {RootOwner}",
                e.Kind, path, e.ProcessName ?? "<unknown>", outcome.Reason, e.UserSid ?? "<none>", _watchedRoots.OwnerOf(path) ?? "<unknown>");
            return;
        }

        _log.LogDebug(
            "Ignored {Kind} on {Path} by {Process}: {Reason}",
            e.Kind, path, e.ProcessName ?? "<unknown>", outcome.Reason);
    }

    /// <summary>
    /// Periodic duties that are not tied to a particular event: reconcile sessions whose process ended, watch
    /// for processes that appeared without an event, and report capture health.
    /// </summary>
    private async Task TickAsync(CancellationToken ct)
    {
        // Disposed when the loop ends; cancellation through the token ends the wait with an
        // OperationCanceledException.
        using var timer = new PeriodicTimer(TickInterval);

        // The steps of one tick run one after another, so a slow session tick or update fetch
        // delays the rest of that tick.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            // Sessions are ticked first, so the status pushed later in the same tick reflects
            // their reconciliation.
            await _sessions.TickAsync(ct).ConfigureAwait(false);
            RediscoverRoots();
            RereadPolicy();
            ReportProtectionGaps();
            // Republish every tick, not only on a transition: a snapshot is idempotent and a tray that dropped
            // one catches up rather than showing nothing.
            await PushStatusToAllAsync(ct).ConfigureAwait(false);

            // The no-roots counter advances only while the set is empty; ReportIfWatchingNothing
            // resets it when it fires.
            if (Roots.Count == 0)
            {
                if (++_ticksSinceNoRootsLine >= NoRootsLineEveryTicks)
                {
                    ReportIfWatchingNothing();
                }
            }

            // Read once per tick, so every check below compares values from one read of the
            // statistics.
            CaptureStatistics stats = _capture.Statistics;

            // Equality with the previous tick's count means capture delivered nothing in the last
            // two seconds; logged only at Debug.
            if (stats.EventsSeen == _lastEventsSeen)
            {
                _log.LogDebug(
                    "Capture has seen no new events since the last tick ({Seen} total)",
                    stats.EventsSeen);
            }

            // Updated every tick, so the stall line compares consecutive ticks only.
            _lastEventsSeen = stats.EventsSeen;

            await CheckForUpdateAsync(ct).ConfigureAwait(false);
            // Uses the cumulative lost count, so once any event is lost this warning repeats on
            // every tick.
            if (stats.EventsLost > 0)
            {
                _log.LogWarning(
                    "Capture has lost {Lost} events ({Unresolved} paths unresolved of {Seen} seen)",
                    stats.EventsLost, stats.PathsUnresolved, stats.EventsSeen);
            }

            // For example, last reported 10 and now 12: the counter advances each tick while the
            // total stays above 10, and on the 150th such tick, about five minutes, the warning
            // reports New as the growth since 10 and makes the current total the new baseline.
            if (stats.PathsUnresolved > _lastPathsUnresolved)
            {
                if (++_ticksSinceUnresolvedWarning >= HealthLineEveryTicks)
                {
                    _ticksSinceUnresolvedWarning = 0;
                    _log.LogWarning(
                        "Capture could not resolve {New} more path(s) ({Total} of {Seen} seen). Unresolved saves are files Latch will not lock.",
                        stats.PathsUnresolved - _lastPathsUnresolved, stats.PathsUnresolved, stats.EventsSeen);
                    _lastPathsUnresolved = stats.PathsUnresolved;
                }
            }

            // Same delayed pattern as the unresolved-path warning, with its own counter and
            // baseline.
            if (stats.CrossUserObjectLookups > _lastCrossUserLookups)
            {
                if (++_ticksSinceCrossUserWarning >= HealthLineEveryTicks)
                {
                    _ticksSinceCrossUserWarning = 0;
                    _log.LogWarning(
                        "Capture refused {New} more nameless event(s) naming a file object another user had " +
                        "opened ({Total} of {Seen} seen). The object address had been recycled, so inheriting its " +
                        "path would have resolved this write onto someone else's document.",
                        stats.CrossUserObjectLookups - _lastCrossUserLookups, stats.CrossUserObjectLookups, stats.EventsSeen);
                    _lastCrossUserLookups = stats.CrossUserObjectLookups;
                }
            }

            // Same delayed pattern again, for events declined because their process id had been
            // reused.
            if (stats.RecycledProcessIds > _lastRecycledProcessIds)
            {
                if (++_ticksSinceRecycledWarning >= HealthLineEveryTicks)
                {
                    _ticksSinceRecycledWarning = 0;
                    _log.LogWarning(
                        "Capture declined {New} more event(s) whose process id had been reused ({Total} of {Seen} seen). " +
                        "Attribution decides whose checkout is taken, so these are edits Latch would rather not lock " +
                        "than lock as the wrong user.",
                        stats.RecycledProcessIds - _lastRecycledProcessIds, stats.RecycledProcessIds, stats.EventsSeen);
                    _lastRecycledProcessIds = stats.RecycledProcessIds;
                }
            }

            // Not throttled: any growth since the previous tick is warned about on that tick.
            if (stats.FileObjectEvictions > _lastFileObjectEvictions)
            {
                _log.LogWarning(
                    "FileObject map evicted {New} entry/entries ({Total} total, {Tracked} tracked). A write whose open was evicted carries no name and " +
                    "cannot be attributed to a file.",
                    stats.FileObjectEvictions - _lastFileObjectEvictions, stats.FileObjectEvictions, stats.FileObjectsTracked);
            }
            // The baseline moves every tick, so each eviction is counted in exactly one warning.
            _lastFileObjectEvictions = stats.FileObjectEvictions;

            // Independent of the warnings above; this Debug summary fires every 150 ticks whether
            // or not anything changed.
            if (++_ticksSinceHealthLine >= HealthLineEveryTicks)
            {
                _ticksSinceHealthLine = 0;
                _log.LogDebug(
                    "Capture health: {Tracked} objects tracked, {Skipped} skipped as uninteresting, {Evictions} evicted, " +
                    "{Unresolved} paths unresolved, {Recycled} ids reused, {CrossUser} cross-user objects refused, {Lost} lost, " +
                    "{Emitted} emitted of {Seen} seen; {After} event(s) resolved to a process that started after them " +
                    "({Trusted} inside the tolerance, worst {WorstMs}ms); {Pinned} process ids pinned, {Unpinned} lookups unpinned; " +
                    "{OutOfOrder} events delivered out of order (worst {WorstOooMs}ms), {UnnamedCreates} unnamed creates, " +
                    "{LateCreates} late creates ignored, {BeforeCreate} lookups older than their object, " +
                    "{ServiceLookups} service-identity lookups refused with the mapping kept",
                    stats.FileObjectsTracked, stats.FileObjectsSkipped, stats.FileObjectEvictions,
                    stats.PathsUnresolved, stats.RecycledProcessIds, stats.CrossUserObjectLookups, stats.EventsLost,
                    stats.EventsEmitted, stats.EventsSeen,
                    stats.StartedAfterEvent, stats.StartedAfterWithinTolerance, stats.WorstStartedAfterMs,
                    stats.ProcessIdsPinned, stats.UnpinnedProcessLookups,
                    stats.EventsOutOfOrder, stats.WorstOutOfOrderMs, stats.UnnamedCreates, stats.LateCreates,
                    stats.LookupsBeforeCreate, stats.ServiceIdentityLookups);
            }
        }
    }

    /// <summary>
    /// Push a snapshot to the user's agent. Called after every handled event, every command and every 2s tick.
    /// </summary>
    private Task PushStatusAsync(string userSid, CancellationToken ct)
    {
        // Built fresh on every push from the session manager, agent registry, root watcher and
        // history.
        StatusSnapshot snapshot = BuildSnapshotFor(userSid);

        // Guarded so the file-name lists are not built when Debug is off.
        if (_log.IsEnabled(LogLevel.Debug))
        {
            // File names reveal what someone is working on, so they are logged only at Debug.
            _log.LogDebug(
                "Snapshot to {Sid}: enabled={Enabled} canAct={CanAct} files=[{Files}] protected today={Today} week={Week} lost={Lost} recent=[{Recent}]",
                userSid, snapshot.Enabled, snapshot.PlatformConnected,
                string.Join(", ", snapshot.Files.Select(f => WindowsPath.GetFileName(f.DocumentPath))),
                snapshot.Protection.ProtectedToday, snapshot.Protection.ProtectedLast7Days,
                snapshot.Protection.LostLast7Days,
                string.Join(", ", snapshot.Protection.Recent.Take(3).Select(e => WindowsPath.GetFileName(e.DocumentPath))));
        }

        // The returned task is not awaited here, so a send failure surfaces to the caller, which
        // decides whether to log or propagate it.
        return _pipe.SendToUserAsync(userSid, snapshot, ct);
    }
    private async Task PushStatusToAllAsync(CancellationToken ct)
    {
        // One task per connected user, so a slow or failing agent does not hold up the others.
        List<Task> pushes = _pipe.ConnectedUsers.Select(async userSid =>
                             {
                                 try
                                 {
                                     await PushStatusAsync(userSid, ct).ConfigureAwait(false);
                                 }
                                 catch (Exception ex) when (ex is not OperationCanceledException)
                                 {
                                     // A failed push is logged at Debug only, since the next tick
                                     // republishes anyway; cancellation is left to propagate.
                                     _log.LogDebug(ex, "Could not push status to {Sid}", userSid);
                                 }
                             }).ToList();

        // Waits for every push, so the tick does not continue until all users have been sent their
        // snapshot or failed.
        await Task.WhenAll(pushes).ConfigureAwait(false);
    }

    /// <summary>
    /// Enabled is false if Latch is globally disabled or the user has paused it; PlatformConnected
    /// is the registry's CanAct for that user.
    /// </summary>
    private StatusSnapshot BuildSnapshotFor(string userSid) =>
        new(
            Enabled: _options.IsEnabled && !_sessions.IsPaused(userSid),
            PlatformConnected: _agents.CanAct(userSid),
            SignedInUser: _agents.SignedInUser(userSid),
            Files: _sessions.SessionsFor(userSid).Select(s =>
                    new TrackedFile(s.DocumentPath, s.State, s.Origin, s.HasWrites, s.StartedAt, s.ProcessName, s.FailureDetail))
                .ToList(),
            SyncRoots: _rootWatcher.Current.Paths.ToList(),
            Protection: _history.SummaryFor(userSid));

    public async Task HandleCommandAsync(string userSid, TrayCommand command, CancellationToken ct)
    {
        // A command type none of the cases match does nothing here but still gets the status push
        // at the end.
        switch (command)
        {
            case RespondToOffer respond:
                await _sessions.RespondToOfferAsync(userSid, respond.DocumentPath, respond.Response, ct).ConfigureAwait(false);
                break;

            case CheckInNow checkIn:
                await _sessions.CheckInAnywayAsync(userSid, checkIn.DocumentPath, ct).ConfigureAwait(false);
                break;

            case DiscardCheckout discard:
                await _sessions.DiscardAsync(userSid, discard.DocumentPath, ct).ConfigureAwait(false);
                break;

            case SetPaused setPaused:
                await _sessions.SetPausedAsync(userSid, setPaused.Paused, ct).ConfigureAwait(false);
                _log.LogInformation("Latch {State} for {Sid}", setPaused.Paused ? "paused" : "resumed", userSid);
                break;

            case AgentReady ready:
                // Read before the update so the transition from unable to able can be detected.
                bool wasAble = _agents.CanAct(userSid);
                _agents.Update(userSid, ready);
                // The root watcher is invalidated on every agent report, whatever the report says.
                _rootWatcher.Invalidate();
                _log.LogInformation(
                    "Agent for {Sid} reports canAct={CanAct} as {User}; licence: {Licence}",
                    userSid, ready.CanActOnPlatform, ready.SignedInUser, ready.Licence?.Reason ?? "not reported");
                // Outstanding locks are reconciled only on the transition; a repeated report from
                // an agent that could already act does not reconcile again.
                if (ready.CanActOnPlatform && !wasAble)
                {
                    int reconciled = await _sessions.ReconcileOutstandingAsync(userSid, ct).ConfigureAwait(false);
                    if (reconciled > 0)
                    {
                        _log.LogWarning("Reconciled {Count} outstanding lock(s) for {Sid}", reconciled, userSid);
                    }
                }

                break;
        }

        // Every command ends with a push, so the tray sees the effect of what it sent.
        await PushStatusAsync(userSid, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Log every lock that was still outstanding when this run begins.
    ///
    /// Rows present at startup mean the previous run stopped while they were held (an upgrade, a crash, a
    /// reboot). Each such lock is a real checkout, so the listing tells an administrator which documents a user
    /// may be prevented from editing.
    /// </summary>
    private async Task ReportOutstandingLocksAsync(CancellationToken ct)
    {
        // Read before the pump starts, so this list cannot include locks taken during this run.
        IReadOnlyList<PersistedLock> outstanding;
        try
        {
            outstanding = await _lockStore.GetOutstandingAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure to READ must be visible rather than silently treated as "none outstanding".
            _log.LogError(ex, "Could not read outstanding locks; a previous run's checkouts may be unknown");
            // Returns after logging rather than throwing, so ExecuteAsync goes on to start the
            // pump.
            return;
        }

        // An empty list is logged too, so its absence from the log is not mistaken for a failed
        // read.
        if (outstanding.Count == 0)
        {
            _log.LogInformation("No locks were outstanding from a previous run");
            return;
        }

        _log.LogWarning(
            "{Count} lock(s) were still held when Latch last stopped. Each is a real checkout and only the owning user's agent can release it.",
            outstanding.Count);
        // One line per lock, with path, owner, acquisition time, item id and whether it had
        // writes.
        foreach (PersistedLock held in outstanding)
        {
            _log.LogWarning(
                "  STALE LOCK: {Path} held by {Sid} since {Since} (item {ItemId}, writes={Writes})",
                held.DocumentPath, held.OwnerSid, held.AcquiredAt, held.ItemId, held.HasWrites);
        }
    }
}
