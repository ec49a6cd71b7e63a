/*
 * Drives the tray's PlatformAgent, which runs platform requests sent by the service against an
 * attached ISyncPlatform and packs results and failures into responses. The cases follow the
 * agent's states. When attached, it answers every operation. When unattached, it refuses
 * everything. After five transport failures in a row it detaches and starts a single recovery, and
 * that recovery still starts when the failing caller had already cancelled. The last case uses
 * AgentRequestBound, which abandons an operation that never finishes and returns a fallback answer
 * at a deadline.
 */
using Latch.Core.Licensing;
using Latch.Core.Platforms;
using Latch.Ipc;
using Latch.Tray;

namespace Latch.Tests;

public class PlatformAgentTests
{
    /// <summary>
    /// Every remote call fails with HttpRequestException while the path check succeeds, so each
    /// request reaches the platform and ends as a transport failure.
    /// </summary>
    private sealed class ThrowingPlatform : ISyncPlatform
    {
        public string Id => "broken";
        public LockModel LockModel => LockModel.VersionedCheckout;
        public bool RequiresUploadConfirmation => true;
        public bool IsManagedPath(string localPath) => true;
        public Task<RemoteItemIdentity> ResolveAsync(string localPath, CancellationToken ct) => throw new HttpRequestException("down");
        public Task<RemoteItemIdentity> GetIdentityAsync(RemoteItemIdentity known, CancellationToken ct) => throw new HttpRequestException("down");
        public Task<AcquireResult> AcquireAsync(RemoteItemIdentity item, CancellationToken ct) => throw new HttpRequestException("down");
        public Task ReleaseAsync(RemoteItemIdentity item, ReleaseMode mode, string comment, CancellationToken ct) => throw new HttpRequestException("down");
    }

    /// <summary>
    /// All requests share id "7" and the same item fields, so any response can be checked against
    /// these values whatever the operation.
    /// </summary>
    private static PlatformRequest Request(PlatformOperation operation) =>
        new("7", operation, @"C:\Sync\plan.txt", "item-1", "ctag-1", 10, "Checked in by Latch");

    [Fact]
    public async Task Each_operation_reaches_the_platform_and_is_answered()
    {
        var platform = new FakePlatform();
        var agent = new PlatformAgent();
        agent.Attach(platform, "ann@contoso.com");

        var resolved = await agent.ExecuteAsync(Request(PlatformOperation.Resolve), CancellationToken.None);
        var identity = await agent.ExecuteAsync(Request(PlatformOperation.GetIdentity), CancellationToken.None);
        var acquired = await agent.ExecuteAsync(Request(PlatformOperation.Acquire), CancellationToken.None);
        var checkedIn = await agent.ExecuteAsync(Request(PlatformOperation.ReleaseCheckIn), CancellationToken.None);
        var discarded = await agent.ExecuteAsync(Request(PlatformOperation.ReleaseDiscard), CancellationToken.None);
        // With no item, Resolve still succeeds but reports Found false, which keeps "nothing
        // there" apart from a failed call.
        platform.Item = null;
        var missing = await agent.ExecuteAsync(Request(PlatformOperation.Resolve), CancellationToken.None);
        // A refusal comes back with Succeeded false, the reason enum's name as a string, and the
        // refusal detail unchanged.
        platform.Refusal = AcquireResult.Fail(AcquireFailureReason.AlreadyLockedByOther, "bob");
        var refused = await agent.ExecuteAsync(Request(PlatformOperation.Acquire), CancellationToken.None);

        Assert.Equal(("7", true, true, "item-1"), (resolved.RequestId, resolved.Succeeded, resolved.Found, resolved.Identity!.ItemId));
        Assert.True(identity.Found);
        // Acquire answers with the full identity item-1, ctag-1, 10.
        Assert.Equal(new Latch.Core.Platforms.RemoteItemIdentity("item-1", "ctag-1", 10), acquired.Identity);
        Assert.True(checkedIn.Succeeded && discarded.Succeeded);
        // Both release operations reach the platform in order, each with its own ReleaseMode.
        Assert.Equal([("item-1", ReleaseMode.CheckIn), ("item-1", ReleaseMode.Discard)], platform.Releases);
        Assert.Equal((true, false), (missing.Succeeded, missing.Found));
        Assert.Equal((false, "AlreadyLockedByOther", "bob"), (refused.Succeeded, refused.FailureReason, refused.Detail));
    }

    [Fact]
    public async Task Without_a_platform_every_request_is_refused_as_not_signed_in()
    {
        var agent = new PlatformAgent();
        // The licence reader is kept even without a platform and comes back unchanged from
        // Describe.
        agent.SetLicence(() => new LicenceDecision(false, LicenceVerdict.Refused, "no licence"));

        var response = await agent.ExecuteAsync(Request(PlatformOperation.Acquire), CancellationToken.None);

        // Having no platform outranks the licence: the refusal says not signed in rather than
        // giving the licence reason.
        Assert.Equal((false, "NotPermitted", "not signed in"), (response.Succeeded, response.FailureReason, response.Detail));
        Assert.Equal(new AgentReady(false, null!, null!, new LicenceDecision(false, LicenceVerdict.Refused, "no licence")), agent.Describe());
    }

    [Fact]
    public async Task Five_failures_in_a_row_detach_the_platform_and_start_one_recovery()
    {
        var agent = new PlatformAgent();
        var recoveries = 0;
        var recovered = new TaskCompletionSource();
        // Counts its calls and returns false; the agent stays unable to act afterwards.
        agent.SetRecovery(_ => { recoveries++; recovered.TrySetResult(); return Task.FromResult(false); });
        var changes = 0;
        // Subscribed before Attach, so attaching counts as one change and the later detach as the
        // second.
        agent.ReadinessChanged += () => changes++;
        agent.Attach(new ThrowingPlatform(), "ann");

        // Four failures leave the agent attached. The run of failures is counted across operation
        // kinds, since the fifth failure is an Acquire.
        for (var i = 0; i < 4; i++)
            Assert.Equal("TransportOrUnknown", (await agent.ExecuteAsync(Request(PlatformOperation.Resolve), CancellationToken.None)).FailureReason);
        Assert.True(agent.CanAct);

        await agent.ExecuteAsync(Request(PlatformOperation.Acquire), CancellationToken.None);
        // Recovery can begin after the fifth request has returned, so the wait is on the callback
        // itself, bounded at five seconds.
        await recovered.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.False(agent.CanAct);
        Assert.Equal(2, changes);
        Assert.Equal(1, recoveries);
        // Once detached, requests are refused just as when no platform was ever attached.
        Assert.Equal("not signed in", (await agent.ExecuteAsync(Request(PlatformOperation.Resolve), CancellationToken.None)).Detail);
    }

    [Fact]
    public async Task Recovery_still_runs_when_the_failing_request_was_already_cancelled()
    {
        var agent = new PlatformAgent();
        var recovered = new TaskCompletionSource<bool>();
        // Records whether the token handed to recovery is already cancelled. The assertion expects
        // it is not, so recovery does not inherit the cancelled caller's token.
        agent.SetRecovery(ct => { recovered.TrySetResult(ct.IsCancellationRequested); return Task.FromResult(true); });
        agent.Attach(new ThrowingPlatform(), "ann");

        for (var i = 0; i < 5; i++)
        {
            // The caller that cancelled may stop waiting, but the request still runs and fails.
            try { await agent.ExecuteAsync(Request(PlatformOperation.Resolve), new CancellationToken(canceled: true)); }
            catch (OperationCanceledException) { }
        }

        Assert.False(await recovered.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task An_operation_that_ignores_its_token_is_abandoned_at_the_deadline()
    {
        // A task that never completes, so only the deadline can end RunAsync.
        var never = new TaskCompletionSource<string>();

        // The operation ignores its token, so after 100 ms RunAsync returns the fallback's value.
        // The outer five-second WaitAsync keeps the case from hanging.
        var answer = await AgentRequestBound.RunAsync(_ => never.Task, () => "abandoned", TimeSpan.FromMilliseconds(100), CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("abandoned", answer);
    }
}
