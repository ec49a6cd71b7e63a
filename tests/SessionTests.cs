/*
 * Drives SessionManager directly, without pipe or service. It uses a manual clock, a recording
 * notifier, a platform reached through a router, and SQLite lock and history stores that share one
 * temporary database. Each case feeds DocumentSave outcomes through HandleAsync, moves state on
 * with TickAsync, tray calls or pausing, and then checks session states, releases sent to the
 * platform, persisted locks and protection history. One case exercises EditSession on its own, and
 * the last checks that persisted locks wait for a platform before they are settled.
 */
using Latch.Core.Capture;
using Latch.Core.Configuration;
using Latch.Core.Detection;
using Latch.Core.Persistence;
using Latch.Core.Platforms;
using Latch.Core.Sessions;

namespace Latch.Tests;

public class SessionTests : IDisposable
{
    /// <summary>
    /// Owner SID and document path shared by most sessions; a session is found by this pair.
    /// </summary>
    private const string Ann = "S-1-5-21-1-1001";
    private const string Doc = @"C:\Sync\plan.txt";
    /// <summary>
    /// A fixed start time that the history store also uses, so the "today" and "last 7 days" counts
    /// are taken from it.
    /// </summary>
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero));
    private readonly FakePlatform _platform = new();
    private readonly RecordingNotifier _notifier = new();
    /// <summary>
    /// Offer makes unknown editors raise a prompt instead of being ignored; notepad is allowlisted
    /// in the constructor.
    /// </summary>
    private readonly LatchOptions _options = new() { UnknownProcessPolicy = UnknownProcessPolicy.Offer };
    /// <summary>
    /// A fresh database per instance, so persisted locks and history never carry over between
    /// cases.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    private readonly SqliteLockStore _locks;
    private readonly SqliteProtectionHistory _history;
    /// <summary>
    /// Read on every licence check through the lambda in Manager, so setting it before a save
    /// decides whether that save may lock.
    /// </summary>
    private string? _licenceProblem;

    public SessionTests()
    {
        _options.EditorAllowlist.Add("notepad");
        _locks = new SqliteLockStore(_db);
        // The tables must exist before any session touches the stores; a constructor cannot await,
        // so it blocks on each initialisation.
        _locks.InitialiseAsync().GetAwaiter().GetResult();
        _history = new SqliteProtectionHistory(_db, _clock);
        _history.InitialiseAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Clears SQLite's connection pools so pooled connections let go of the database file.
    /// </summary>
    public void Dispose() => Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

    private SessionManager Manager(FakeRouter? router = null) =>
        new(_options, router ?? new FakeRouter(_platform), _notifier, _clock, localFiles: new FakeLocalFiles(),
            lockStore: _locks, history: _history, licenceProblem: _ => _licenceProblem);

    /// <summary>
    /// Builds the detector's verdict for a write by the given process; known says whether that
    /// process is already an accepted editor.
    /// </summary>
    private static DetectionOutcome Save(string process, bool known, string path = Doc) =>
        new(DetectionOutcomeKind.DocumentSave, path, TriggerSource.Write, known, IgnoreReason.None,
            new FileEvent(FileEventKind.Write, DateTimeOffset.UtcNow, path, ProcessName: process, SessionId: 1,
                UserSid: Ann, PathSource: PathSource.Payload));

    [Fact]
    public async Task A_known_editor_save_is_locked_then_checked_in_once_the_upload_lands()
    {
        var sessions = Manager();
        await sessions.HandleAsync(Save("notepad.exe", known: true));

        var session = sessions.Find(Ann, Doc)!;
        Assert.Equal(SessionState.HeldDirty, session.State);
        Assert.Single(await _locks.GetOutstandingForAsync(Ann));

        // Four quiet seconds are enough for the tick to move the session from HeldDirty to
        // AwaitingUpload.
        _clock.Advance(TimeSpan.FromSeconds(4));
        await sessions.TickAsync();
        Assert.Equal(SessionState.AwaitingUpload, session.State);

        // A new ctag on the remote item shows the upload has landed, so the next tick checks the
        // document in.
        _platform.Item = _platform.Item! with { CTag = "ctag-2" };
        await sessions.TickAsync();

        Assert.Equal(SessionState.Completed, session.State);
        Assert.Equal(("item-1", ReleaseMode.CheckIn), Assert.Single(_platform.Releases));
        Assert.Empty(await _locks.GetOutstandingForAsync(Ann));
        var summary = _history.SummaryFor(Ann);
        Assert.Equal(1, summary.ProtectedToday);
        Assert.Equal(ProtectionOutcome.CheckedIn, summary.Recent[0].Outcome);
    }

    [Fact]
    public async Task An_unknown_editor_is_offered_and_each_answer_acts()
    {
        var sessions = Manager();
        await sessions.HandleAsync(Save("gedit.exe", known: false));
        await sessions.HandleAsync(Save("gedit.exe", known: false, path: @"C:\Sync\other.txt"));

        var offer = _notifier.Offers[0];
        Assert.Equal((Ann, Doc, "gedit.exe", true), (offer.OwnerSid, offer.DocumentPath, offer.ProcessName, offer.AllowRemember));
        Assert.Equal(SessionState.OfferPending, sessions.Find(Ann, Doc)!.State);

        await sessions.RespondToOfferAsync(Ann, Doc, OfferResponse.AcceptedAndRemember);
        // Unanswered drops the second document's session entirely.
        await sessions.RespondToOfferAsync(Ann, @"C:\Sync\other.txt", OfferResponse.Unanswered);

        Assert.Equal(SessionState.HeldDirty, sessions.Find(Ann, Doc)!.State);
        Assert.Equal(LockOrigin.UserGranted, sessions.Find(Ann, Doc)!.Origin);
        // The remembered editor is now known by its bare name "gedit", though the offer named
        // gedit.exe.
        Assert.True(_options.IsKnownEditor("gedit"));
        Assert.Null(sessions.Find(Ann, @"C:\Sync\other.txt"));

        await sessions.HandleAsync(Save("vim", known: false, path: @"C:\Sync\third.txt"));
        await sessions.RespondToOfferAsync(Ann, @"C:\Sync\third.txt", OfferResponse.Declined);
        // A second save after Declined raises no new offer, and the session stays Declined.
        await sessions.HandleAsync(Save("vim", known: false, path: @"C:\Sync\third.txt"));
        Assert.Equal(SessionState.Declined, sessions.Find(Ann, @"C:\Sync\third.txt")!.State);
        Assert.Single(_notifier.Offers, o => o.ProcessName == "vim");
    }

    [Fact]
    public async Task A_licence_that_refuses_takes_no_new_lock()
    {
        // With a problem text set, the save takes no lock at all.
        _licenceProblem = "no licence";
        var sessions = Manager();

        await sessions.HandleAsync(Save("notepad.exe", known: true));

        Assert.Null(sessions.Find(Ann, Doc));
        Assert.Empty(await _locks.GetOutstandingForAsync(Ann));
    }

    [Fact]
    public async Task A_colleague_s_checkout_is_told_to_the_user()
    {
        // The platform refuses the acquire as checked out by another user; the refusal detail must
        // reach the user's warning.
        _platform.Refusal = AcquireResult.Fail(AcquireFailureReason.AlreadyLockedByOther, "bob has it");
        var sessions = Manager();

        await sessions.HandleAsync(Save("notepad.exe", known: true));

        Assert.Equal(SessionState.Failed, sessions.Find(Ann, Doc)!.State);
        var note = Assert.Single(_notifier.Notifications);
        Assert.Equal(NotificationSeverity.Warning, note.Severity);
        Assert.Contains("bob has it", note.Message);
    }

    [Fact]
    public async Task Pausing_releases_what_is_held_and_ignores_later_edits()
    {
        var sessions = Manager();
        await sessions.HandleAsync(Save("notepad.exe", known: true));

        // Pausing moves the held lock to AwaitingUpload rather than keeping it held, and saves
        // made while paused create no session.
        await sessions.SetPausedAsync(Ann, true);
        await sessions.HandleAsync(Save("notepad.exe", known: true, path: @"C:\Sync\later.txt"));

        Assert.True(sessions.IsPaused(Ann));
        Assert.Equal(SessionState.AwaitingUpload, sessions.Find(Ann, Doc)!.State);
        Assert.Null(sessions.Find(Ann, @"C:\Sync\later.txt"));

        await sessions.SetPausedAsync(Ann, false);
        await sessions.HandleAsync(Save("notepad.exe", known: true, path: @"C:\Sync\later.txt"));
        Assert.NotNull(sessions.Find(Ann, @"C:\Sync\later.txt"));
    }

    [Fact]
    public async Task A_pause_during_an_acquire_ends_the_session_once_the_lock_is_taken()
    {
        var sessions = Manager();
        // Holds the acquire open so that the pause arrives while it is in flight.
        _platform.AcquireGate = new TaskCompletionSource();
        var handling = sessions.HandleAsync(Save("notepad.exe", known: true));

        await sessions.SetPausedAsync(Ann, true);
        _platform.AcquireGate.SetResult();
        await handling;

        // The lock taken after the pause goes straight to AwaitingUpload instead of staying held.
        Assert.Equal(SessionState.AwaitingUpload, sessions.Find(Ann, Doc)!.State);
    }

    [Fact]
    public void A_new_lock_counts_writes_and_failures_afresh_and_a_bare_identity_is_no_baseline()
    {
        // The sequence is a transient failure, an acquire, a write, then a second acquire; after
        // it, both the write flag and the transient failure count read as fresh.
        var session = new EditSession(new SessionKey(Ann, Doc), _clock.GetUtcNow());
        session.AcquireFailedTransiently(_clock.GetUtcNow());
        session.Acquired(_platform.Item!, _clock.GetUtcNow());
        session.RecordWrite(_clock.GetUtcNow(), TriggerSource.Write);
        session.Acquired(_platform.Item!, _clock.GetUtcNow());

        Assert.Equal((false, 0), (session.HasWritesSinceAcquire, session.TransientAcquireFailures));
        // An identity with only an item id has no ctag to compare, so it does not count as
        // different content.
        Assert.False(_platform.Item!.ContentDiffersFrom(new RemoteItemIdentity("item-1")));
    }

    [Fact]
    public async Task The_user_can_check_in_or_discard_from_the_tray()
    {
        var sessions = Manager();
        await sessions.HandleAsync(Save("notepad.exe", known: true));
        await sessions.HandleAsync(Save("notepad.exe", known: true, path: @"C:\Sync\other.txt"));

        await sessions.CheckInAnywayAsync(Ann, Doc);
        await sessions.DiscardAsync(Ann, @"C:\Sync\other.txt");

        Assert.Equal([("item-1", ReleaseMode.CheckIn), ("item-1", ReleaseMode.Discard)], _platform.Releases);
        var summary = _history.SummaryFor(Ann);
        // Check-in and discard both count as protected, and neither counts as lost.
        Assert.Equal(2, summary.ProtectedLast7Days);
        Assert.Equal(0, summary.LostLast7Days);
    }

    [Fact]
    public async Task Locks_left_by_a_previous_run_wait_for_an_agent_then_are_settled()
    {
        var acquired = _clock.GetUtcNow().AddHours(-1);
        // Two locks from an earlier run: one with writes, and one sidecar lock without writes.
        await _locks.RecordAsync(new PersistedLock(Ann, Doc, "fake", "item-1", "ctag-1", LockOrigin.AllowlistedEditor, acquired, HasWrites: true));
        await _locks.RecordAsync(new PersistedLock(Ann, @"C:\Sync\gone.txt", "fake", "item-9", "c", LockOrigin.Sidecar, acquired, HasWrites: false));
        // A router with no platform means no agent can act.
        var router = new FakeRouter(null);
        var sessions = Manager(router);

        // With no platform nothing is settled, and both records stay.
        Assert.Equal(0, await sessions.ReconcileOutstandingAsync(Ann));
        Assert.Equal(2, (await _locks.GetOutstandingAsync()).Count);

        router.Platform = _platform;
        // Both locks are settled once a platform exists, but only the one with writes is checked
        // in on the platform, and history records one loss.
        Assert.Equal(2, await sessions.ReconcileOutstandingAsync(Ann));

        Assert.Equal(("item-1", ReleaseMode.CheckIn), Assert.Single(_platform.Releases));
        Assert.Empty(await _locks.GetOutstandingAsync());
        Assert.Equal(1, _history.SummaryFor(Ann).LostLast7Days);
    }
}
