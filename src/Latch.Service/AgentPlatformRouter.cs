// Resolves an ISyncPlatform for a pathname's owner rather than for the session.

using Latch.Core.Platforms;
using Latch.Ipc;
using Microsoft.Extensions.Logging;

namespace Latch.Service;

/// <summary>
/// Returns <see cref="RemoteAgentPlatform"/> for an acting owner while that
/// owner has an agent announced that can act, and <see langword="null"/> once
/// they do not.
/// </summary>
/// <remarks>
/// <para>
/// Null, not throw: an owner without a usable agent simply has no platform.
/// No service-bound platform is substituted in its place.
/// </para>
/// </remarks>
public sealed class AgentPlatformRouter : ISyncPlatformRouter
{
    private readonly LatchPipeServer _pipe;
    private readonly AgentRegistry _agents;
    private readonly ILoggerFactory _loggerFactory;

    public AgentPlatformRouter(LatchPipeServer pipe, AgentRegistry agents, ILoggerFactory loggerFactory)
    {
        _pipe = pipe;
        _agents = agents;
        _loggerFactory = loggerFactory;
    }

    public ISyncPlatform? For(string ownerSid)
    {
        // Checked on every call, so an agent that stops announcing or can no longer act makes the
        // next lookup return null, not a stale platform.
        if (!_agents.CanAct(ownerSid)) return null;
        // A new wrapper per call; the platform id is read at this moment and is not refreshed on
        // an instance already handed out.
        return new RemoteAgentPlatform(ownerSid, _pipe, _agents.PlatformIdFor(ownerSid),
            _loggerFactory.CreateLogger<RemoteAgentPlatform>());
    }
}

/// <summary>
/// Resolves an item through the named owner's own agent.
/// </summary>
public sealed class RemoteAgentPlatform : ISyncPlatform
{
    private readonly string _ownerSid;
    private readonly LatchPipeServer _pipe;
    private readonly ILogger<RemoteAgentPlatform> _log;

    public RemoteAgentPlatform(string ownerSid, LatchPipeServer pipe, string? platformId,
        ILogger<RemoteAgentPlatform> log)
    {
        _ownerSid = ownerSid;
        _pipe = pipe;
        _log = log;
        // Falls back to "agent" when the owner's announcement carried no platform id.
        Id = platformId ?? "agent";
    }

    public string Id { get; }

    public LockModel LockModel => LockModel.VersionedCheckout;

    public bool RequiresUploadConfirmation => true;

    /// <summary>
    /// Every path is treated as managed here; the agent's Resolve answer decides whether anything
    /// is there.
    /// </summary>
    public bool IsManagedPath(string localPath) => true;

    public async Task<RemoteItemIdentity?> ResolveAsync(string localPath, CancellationToken ct)
    {
        // Unlike GetIdentity, a missing answer yields null here, the same as the item not being
        // found.
        var response = await SendAsync(new PlatformRequest(_pipe.NextRequestId(), PlatformOperation.Resolve, localPath, null, null, null, null), ct).ConfigureAwait(false);
        return ToIdentity(response);
    }

    public async Task<RemoteItemIdentity?> GetIdentityAsync(RemoteItemIdentity known, CancellationToken ct)
    {
        var response = await SendAsync(new PlatformRequest(_pipe.NextRequestId(), PlatformOperation.GetIdentity, null, known.ItemId, null, null, null), ct).ConfigureAwait(false);

        // Outage, not absence: a missing answer, or one reporting that the agent's own lookup
        // failed, must not read as the item being gone.
        if (response is null || !response.Succeeded)
        {
            // Throwing keeps a caller from releasing or forgetting a lock just because the agent
            // was briefly unreachable or could not look.
            throw new AgentUnavailableException(response is null
                ? $"the agent did not answer {PlatformOperation.GetIdentity} for item {known.ItemId}"
                : $"the agent could not look up item {known.ItemId}: {response.FailureReason} {response.Detail}");
        }
        return ToIdentity(response);
    }

    public async Task<AcquireResult> AcquireAsync(RemoteItemIdentity item, CancellationToken ct)
    {
        var response = await SendAsync(new PlatformRequest(_pipe.NextRequestId(), PlatformOperation.Acquire, null, item.ItemId, null, null, null), ct).ConfigureAwait(false);
        if (response is null)
        {
            // A silent agent is reported as a transport failure so the caller sees a failure,
            // not a success.
            return AcquireResult.Fail(AcquireFailureReason.TransportOrUnknown, "agent unavailable");
        }
        if (response.Succeeded && response.Identity is not null)
        {
            return AcquireResult.Ok(response.Identity);
        }
        // A failure reason this build does not recognise, or none at all, becomes
        // TransportOrUnknown.
        var reason = Enum.TryParse(response.FailureReason, out AcquireFailureReason parsed)
            ? parsed
            : AcquireFailureReason.TransportOrUnknown;
        return AcquireResult.Fail(reason, response.Detail);
    }

    public async Task ReleaseAsync(RemoteItemIdentity item, ReleaseMode mode, string? comment, CancellationToken ct)
    {
        // Every release mode other than CheckIn is sent as ReleaseDiscard.
        var operation = mode == ReleaseMode.CheckIn ? PlatformOperation.ReleaseCheckIn : PlatformOperation.ReleaseDiscard;
        var response = await SendAsync(new PlatformRequest(_pipe.NextRequestId(), operation, null, item.ItemId, null, null, comment), ct).ConfigureAwait(false);
        if (response is null)
        {
            // Release has no result to return, so both a silent agent and a refusal surface as
            // exceptions.
            throw new InvalidOperationException($"Agent for {_ownerSid} did not complete {operation}.");
        }
        if (!response.Succeeded)
        {
            throw new InvalidOperationException($"{operation} failed: {response.FailureReason} {response.Detail}");
        }
    }

    private Task<PlatformResponse?> SendAsync(PlatformRequest request, CancellationToken ct)
        => _pipe.RequestAsync(_ownerSid, request, ct);

    private static RemoteItemIdentity? ToIdentity(PlatformResponse? response)
        => response is not null && response.Succeeded && response.Found ? response.Identity : null;
}
