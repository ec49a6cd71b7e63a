/*
 * Holds the ISyncPlatform the agent acts through and turns each PlatformRequest into a
 * PlatformResponse, bounded by AgentRequestBound.AgentDeadline. Attach sets the platform and
 * clears the failure run; Detach clears the platform and raises ReadinessChanged. Thrown
 * exceptions count as failures in a PlatformFailureTracker. When the tracker reports that the
 * threshold is reached, the agent detaches and runs the SetRecovery callback on a background task,
 * one attempt at a time. SetRecovery and SetLicence are called after construction; until then
 * recovery is skipped and Describe carries no licence decision.
 */
using Latch.Core.Platforms;
using Latch.Ipc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Latch.Tray;

/// <summary>
/// The agent's platform lifetime: absent until someone signs in, absent again
/// if the session can no longer act, and carrying the answer either way.
///
/// Consecutive failures decide when the session is deemed lost; acting on a
/// single failure would detach the agent every time something failed for an
/// ordinary reason.
/// </summary>
public sealed class PlatformAgent
{
    private readonly ILogger<PlatformAgent> _log;
    /// <summary>
    /// Built with 5; the bool from RecordFailure, not a count kept here, decides when NoteFailure
    /// detaches.
    /// </summary>
    private readonly PlatformFailureTracker _failures = new(5);

    // Set after construction because the recovery action needs this object.
    private Func<CancellationToken, Task<bool>> _recover;
    private Func<Latch.Core.Licensing.LicenceDecision> _licence;
    private ISyncPlatform _platform;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so at most one recovery task runs; the task's finally sets
    /// it back to 0.
    /// </summary>
    private int _recovering;

    public PlatformAgent(ILogger<PlatformAgent>? log = null)
    {
        _log = log ?? NullLogger<PlatformAgent>.Instance;
    }

    /// <summary>
    /// What to run when the session is deemed lost. The agent cannot do this
    /// itself: the signed-in identity is held elsewhere.
    /// </summary>
    public void SetRecovery(Func<CancellationToken, Task<bool>> recover) => _recover = recover;

    public void SetLicence(Func<Latch.Core.Licensing.LicenceDecision> licence) => _licence = licence;

    /// <summary>Raised when readiness changes.</summary>
    public event Action ReadinessChanged;

    public bool CanAct => _platform is not null;
    public string PlatformId => _platform?.Id;
    public string SignedInUser { get; private set; }

    public void Attach(ISyncPlatform platform, string signedInUser)
    {
        _platform = platform;
        // Attaching counts as a success, so failures left over from an earlier session do not
        // carry toward the threshold.
        _failures.RecordSuccess();
        SignedInUser = signedInUser;
        _log.LogInformation("Agent ready on {Platform} as {User}", platform.Id, signedInUser);
        ReadinessChanged?.Invoke();
    }

    public void Detach(string reason)
    {
        // Detaching an already detached agent neither logs nor raises ReadinessChanged again.
        if (_platform is null)
        {
            return;
        }
        _platform = null;
        SignedInUser = null;
        _log.LogWarning("Agent can no longer act: {Reason}", reason);
        ReadinessChanged?.Invoke();
    }

    /// <summary>
    /// The licence callback runs on every Describe; it is null if SetLicence was never called.
    /// </summary>
    public AgentReady Describe() => new(CanAct, SignedInUser, PlatformId, _licence?.Invoke());

    public Task<PlatformResponse> ExecuteAsync(PlatformRequest request, CancellationToken ct)
    {
        return AgentRequestBound.RunAsync(bounded => ExecuteUnboundedAsync(request, bounded),
            () =>
            {
                _log.LogWarning("Abandoned {Operation} after {Deadline}: the service stops waiting " +
                                "soon after, and acting on it later would take a lock nobody tracks",
                    request.Operation, AgentRequestBound.AgentDeadline);
                return new PlatformResponse(request.RequestId, false, false, null, nameof(AcquireFailureReason.TransportOrUnknown),
                    $"the platform did not answer within {AgentRequestBound.AgentDeadline.TotalSeconds:0} s");
            },
            AgentRequestBound.AgentDeadline, ct);
    }

    private async Task<PlatformResponse> ExecuteUnboundedAsync(PlatformRequest request, CancellationToken ct)
    {
        // Read into a local once, so a concurrent Detach cannot null the platform partway through
        // the call.
        var platform = _platform;
        if (platform is null)
        {
            // A request made while detached answers NotPermitted and is not counted as a failure.
            return new PlatformResponse(request.RequestId, false, false, null, nameof(AcquireFailureReason.NotPermitted), "not signed in");
        }
        try
        {
            // Only exceptions count as failures. A returned unsuccessful response, such as a
            // refused Acquire or an unknown operation, records neither success nor failure.
            var response = request.Operation switch
            {
                PlatformOperation.Resolve => Identity(request, await platform.ResolveAsync(request.DocumentPath, ct).ConfigureAwait(false)),
                PlatformOperation.GetIdentity => Identity(request, await platform.GetIdentityAsync(new RemoteItemIdentity(request.ItemId), ct).ConfigureAwait(false)),
                PlatformOperation.Acquire => Acquired(request, await platform.AcquireAsync(new RemoteItemIdentity(request.ItemId, request.CTag, request.Size), ct).ConfigureAwait(false)),
                PlatformOperation.ReleaseCheckIn => await ReleaseAsync(platform, request, ReleaseMode.CheckIn, ct).ConfigureAwait(false),
                PlatformOperation.ReleaseDiscard => await ReleaseAsync(platform, request, ReleaseMode.Discard, ct).ConfigureAwait(false),
                _ => new PlatformResponse(request.RequestId, false, false, null, null, "unknown operation"),
            };
            if (response.Succeeded)
            {
                // A success breaks the run, so only failures with no success between them reach
                // the threshold.
                NoteSuccess();
            }
            return response;
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general catch, so a cancelled request is never counted toward
            // detaching the agent.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Platform operation {Operation} failed", request.Operation);
            NoteFailure();
            return new PlatformResponse(request.RequestId, false, false, null, nameof(AcquireFailureReason.TransportOrUnknown), ex.Message);
        }
    }

    private void NoteSuccess() => _failures.RecordSuccess();

    private void NoteFailure()
    {
        // False means the failure is only counted; the agent stays attached.
        if (!_failures.RecordFailure())
        {
            return;
        }

        // Detaching first makes later requests answer "not signed in" at once, instead of calling
        // the failing session while recovery runs.
        Detach($"{_failures.ConsecutiveFailures} consecutive platform failures");

        if (_recover is null)
        {
            return;
        }
        // Only one attempt at a time: every request that fails after this
        // point would otherwise start another recovery.
        if (Interlocked.Exchange(ref _recovering, 1) == 1)
        {
            return;
        }
        // Not awaited, so the failing request's response is not held up by recovery. Its
        // exceptions are caught inside because nothing observes the task.
        _ = Task.Run(async () =>
        {
            try
            {
                _log.LogWarning("Attempting to re-establish the platform after repeated failures");
                // Not the failing request's token: that request may already be cancelled, and
                // recovery must still run.
                if (await _recover(CancellationToken.None).ConfigureAwait(false))
                {
                    _log.LogInformation("Platform re-established");
                }
                else
                {
                    _log.LogError("Could not re-establish the platform; this user is not protected");
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Recovery attempt threw");
            }
            finally
            {
                // Cleared whether recovery succeeds, returns false or throws, so a later run of
                // failures can try again.
                Interlocked.Exchange(ref _recovering, 0);
            }
        });
    }

    private static async Task<PlatformResponse> ReleaseAsync(
        ISyncPlatform platform, PlatformRequest request, ReleaseMode mode, CancellationToken ct)
    {
        await platform.ReleaseAsync(new RemoteItemIdentity(request.ItemId), mode, request.Comment, ct).ConfigureAwait(false);
        // ReleaseAsync returns no result to inspect, so reaching here without an exception is
        // reported as success with no identity.
        return new PlatformResponse(request.RequestId, true, false, null, null, null);
    }

    /// <summary>
    /// A null identity is still a successful call, with the second flag false and no identity
    /// attached.
    /// </summary>
    private static PlatformResponse Identity(PlatformRequest request, RemoteItemIdentity identity) =>
        identity is null
            ? new PlatformResponse(request.RequestId, true, false, null, null, null)
            : new PlatformResponse(request.RequestId, true, true, identity, null, null);

    /// <summary>
    /// Success needs both Succeeded and a non-null Identity; anything else becomes a failure
    /// carrying the result's Reason and Detail.
    /// </summary>
    private static PlatformResponse Acquired(PlatformRequest request, AcquireResult result) =>
        result?.Succeeded == true && result.Identity is not null
            ? new PlatformResponse(request.RequestId, true, true, result.Identity, null, null)
            : new PlatformResponse(request.RequestId, false, false, null,
                result.Reason?.ToString(), result.Detail);
}
