/*
 * Runs end-to-end scenarios on ServiceHarness: file events written to the feed become locks,
 * status reaches the tray, and tray commands lead to releases on the platform. The cases cover a
 * normal save and check-in, a failed re-check that keeps the lock, and the unknown-editor offer
 * with discard and pause. They also cover a refusing licence, locks left from an earlier run, and
 * roots found after start together with update and coverage warnings. Each case waits with Until
 * on status or log text, so the log wording matched here is part of what is checked.
 */
using Latch.Core.Diagnostics;
using Latch.Core.Licensing;
using Latch.Core.Persistence;
using Latch.Core.Platforms;
using Latch.Core.Sessions;
using Latch.Ipc;

namespace Latch.Tests;

/// <summary>
/// The harness redirects registry reads through a process-wide environment variable, so cases in
/// this collection must not run in parallel with each other.
/// </summary>
[Collection("environment")]
public class ServiceTests
{
    /// <summary>
    /// Always reports the given version with a fixed download link, for the update check to compare
    /// with the running version.
    /// </summary>
    private sealed class Manifest(string version) : IReleaseManifestSource
    {
        public Task<ReleaseManifest?> FetchAsync(CancellationToken ct) => Task.FromResult<ReleaseManifest?>(new(version, "https://example.invalid/msi"));
    }

    [Fact]
    public async Task An_editor_s_save_in_a_root_is_locked_shown_and_checked_in_from_the_tray()
    {
        await using var service = new ServiceHarness();
        await service.StartAsync();
        await service.ConnectTrayAsync();
        var doc = Path.Combine(service.Root, "plan.txt");
        await File.WriteAllTextAsync(doc, "0123456789");

        // Only the third event should lock: the first is outside every root, and the second comes
        // from the always-excluded OneDrive process.
        service.Feed("Write", Path.Combine(service.Dir, "elsewhere.txt"));
        service.Feed("Write", Path.Combine(service.Root, "synced.txt"), "OneDrive.exe");
        service.Feed("Write", doc);

        // SingleOrDefault throws if two files were held, so an excluded write that slipped through
        // would not go unnoticed.
        var locked = await service.Until(() => service.Latest?.Files.SingleOrDefault(f => f.State == SessionState.HeldDirty));
        Assert.Equal((doc, "notepad.exe", LockOrigin.AllowlistedEditor), (locked.DocumentPath, locked.ProcessName, locked.Origin));
        Assert.Equal([service.Root], service.Latest!.SyncRoots);
        Assert.True(service.Latest.PlatformConnected);
        Assert.Contains(service.Log, l => l.Contains($"Watching {service.Root}"));

        await service.SendAsync(new CheckInNow(doc));
        // The property pattern returns the protection summary once one document is counted for
        // today, and null before that.
        var summary = await service.Until(() => service.Latest?.Protection is { ProtectedToday: 1 } p ? p : null);

        Assert.Equal(("item-1", ReleaseMode.CheckIn), Assert.Single(service.Platform.Releases));
        Assert.Equal(ProtectionOutcome.CheckedIn, summary.Recent[0].Outcome);
        Assert.Empty(await service.Locks.GetOutstandingAsync());
    }

    [Fact]
    public async Task A_lookup_that_failed_at_the_agent_keeps_the_lock_rather_than_forgetting_it()
    {
        await using var service = new ServiceHarness();
        await service.StartAsync();
        await service.ConnectTrayAsync();
        var doc = Path.Combine(service.Root, "plan.txt");
        service.Feed("Write", doc);
        await service.Until(() => service.Latest?.Files.Any(f => f.State == SessionState.HeldDirty));

        // Identity lookups now fail, so the re-check before release cannot complete.
        service.Platform.IdentityFailure = new HttpRequestException("SharePoint is down");
        await service.SendAsync(new CheckInNow(doc));

        await service.Until(() => service.Log.Any(l => l.Contains($"Could not re-verify {doc} before release")));
        Assert.Empty(service.Platform.Releases);
        // No release went out, and the lock record is still stored.
        Assert.Single(await service.Locks.GetOutstandingAsync());
    }

    [Fact]
    public async Task An_unknown_editor_is_offered_a_pause_is_kept_and_a_discard_goes_out_as_a_discard()
    {
        await using var service = new ServiceHarness();
        // The registry policy sets UnknownProcessPolicy to Offer, so an unlisted editor is asked
        // about rather than locked or ignored.
        service.SetRegistry([service.Root], """{"UnknownProcessPolicy":"Offer"}""");
        await service.StartAsync();
        await service.ConnectTrayAsync();
        var doc = Path.Combine(service.Root, "notes.md");

        service.Feed("Write", doc, "gedit");
        var offer = await service.Until(() => service.Received.OfType<OfferPrompt>().FirstOrDefault());
        Assert.Equal((doc, "gedit", true), (offer.DocumentPath, offer.ProcessName, offer.AllowRemember));

        await service.SendAsync(new RespondToOffer(doc, OfferResponse.Accepted));
        await service.Until(() => service.Latest?.Files.Any(f => f.State == SessionState.HeldDirty && f.Origin == LockOrigin.UserGranted));

        await service.SendAsync(new DiscardCheckout(doc));
        await service.Until(() => service.Platform.Releases.Count == 1);
        Assert.Equal(ReleaseMode.Discard, service.Platform.Releases[0].Mode);

        await service.SendAsync(new SetPaused(true));
        await service.Until(() => service.Latest is { Enabled: false });
        service.Feed("Write", Path.Combine(service.Root, "while-paused.txt"));
        // A status request followed by a fixed delay, because the expectation is that something
        // does not appear, and Until cannot wait for an absence.
        await service.SendAsync(new RequestStatus());
        await Task.Delay(600);
        Assert.DoesNotContain(service.Latest!.Files, f => f.DocumentPath.EndsWith("while-paused.txt"));

        await service.SendAsync(new SetPaused(false));
        await service.Until(() => service.Latest is { Enabled: true });
        await service.Until(() => service.Log.Any(l => l.Contains($"Latch resumed for {ServiceHarness.User}")));
    }

    [Fact]
    public async Task A_refusing_licence_takes_no_lock_and_its_reason_is_reported()
    {
        await using var service = new ServiceHarness();
        // The user is listed as signed in, so the refusal is reported under that name.
        File.WriteAllText(service.SessionsPath, ServiceHarness.User + "\n");
        await service.StartAsync();
        await service.ConnectTrayAsync(licence: new LicenceDecision(false, LicenceVerdict.Refused, "This user has no Latch licence (refused)."));

        service.Feed("Write", Path.Combine(service.Root, "plan.txt"));

        await service.Until(() => service.Log.Any(l => l.Contains($"UNPROTECTED: {ServiceHarness.User} is This user has no Latch licence (refused).")));
        await service.SendAsync(new RequestStatus());
        // A fixed delay again, since the check is that no file and no release appear.
        await Task.Delay(500);
        Assert.Empty(service.Latest!.Files);
        Assert.Empty(service.Platform.Releases);
    }

    [Fact]
    public async Task Locks_left_by_a_previous_run_are_reported_then_settled_once_the_agent_can_act()
    {
        await using var service = new ServiceHarness();
        var doc = Path.Combine(service.Root, "left.txt");
        // A lock recorded before start, as an earlier run would leave it: two hours old and with
        // writes.
        var store = new SqliteLockStore(service.Database);
        await store.InitialiseAsync();
        await store.RecordAsync(new PersistedLock(ServiceHarness.User, doc, "spo", "item-1", "ctag-1",
            LockOrigin.AllowlistedEditor, DateTimeOffset.UtcNow.AddHours(-2), HasWrites: true));
        await service.StartAsync();
        await service.Until(() => service.Log.Any(l => l.Contains($"STALE LOCK: {doc} held by {ServiceHarness.User}")));

        // A tray that is not signed in cannot act, so the stale lock must stay outstanding.
        await service.ConnectTrayAsync(signedIn: false);
        await Task.Delay(300);
        Assert.Single(await service.Locks.GetOutstandingAsync());

        // Attaching and resending readiness lets the agent act, which leads to reconciliation;
        // since writes were recorded, the lock is checked in.
        service.Agent.Attach(service.Platform, "ann@contoso.com");
        await service.SendAsync(service.Agent.Describe());

        await service.Until(() => service.Log.Any(l => l.Contains("Reconciled 1 outstanding lock(s)")));
        Assert.Equal(("item-1", ReleaseMode.CheckIn), Assert.Single(service.Platform.Releases));
        Assert.Empty(await service.Locks.GetOutstandingAsync());
    }

    [Fact]
    public async Task Roots_found_later_are_watched_gaps_are_reported_and_a_newer_release_is_noticed()
    {
        await using var service = new ServiceHarness();
        // No roots at start produces the error; the root and the tray arrive later.
        service.SetRegistry([]);
        // Only another user is listed as signed in, and no agent can be launched for them because
        // the launcher has no command.
        File.WriteAllText(service.SessionsPath, "someone-else\n");
        service.Manifests = new Manifest("9.0.0");
        await service.StartAsync();
        await service.Until(() => service.Log.Any(l => l.StartsWith("Error: NO WATCHED ROOTS")));

        service.SetRegistry([service.Root]);
        await service.ConnectTrayAsync();

        await service.Until(() => service.Latest?.SyncRoots.Contains(service.Root));
        Assert.Contains(service.Log, l => l.Contains($"Now watching {service.Root}"));
        Assert.Contains(service.Log, l => l.Contains("UNPROTECTED: someone-else is signed in, but no Latch agent"));
        // The launch failure is the first of three attempts.
        Assert.Contains(service.Log, l => l.Contains("Could not start the Latch agent for someone-else (attempt 1 of 3): no command"));
        // The manifest reports 9.0.0 while the running build reports 1.0.0.
        await service.Until(() => service.Log.Any(l => l.StartsWith("Warning: A newer Latch is available: 9.0.0 (this machine has 1.0.0)")));
    }
}
