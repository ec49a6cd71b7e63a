using System.Text.Json.Serialization;
using Latch.Core.Licensing;
using Latch.Core.Platforms;
using Latch.Core.Sessions;

namespace Latch.Ipc;

/// <summary>
/// A user instruction, or platform-fetch response, sent from the tray to the agent.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(RespondToOffer), "offerResponse")]
[JsonDerivedType(typeof(CheckInNow), "checkInNow")]
[JsonDerivedType(typeof(DiscardCheckout), "discard")]
[JsonDerivedType(typeof(SetPaused), "setPaused")]
[JsonDerivedType(typeof(RequestStatus), "requestStatus")]
[JsonDerivedType(typeof(PlatformResponse), "platformResponse")]
[JsonDerivedType(typeof(AgentReady), "agentReady")]
public abstract record TrayCommand;

/// <summary>
/// Represents a platform response sent from the tray to the agent.
/// </summary>
/// <param name="RequestId">The request id being responded to.</param>
/// <param name="Succeeded">Indicates whether the request succeeded.</param>
/// <param name="Found">Indicates whether the requested item was found.</param>
/// <param name="Identity">The identity of the requested item, if found.</param>
/// <param name="FailureReason">The reason for failure, if any.</param>
/// <param name="Detail">Additional detail about the failure, if any.</param>
public sealed record PlatformResponse(string RequestId, bool Succeeded, bool Found = false,
    RemoteItemIdentity? Identity = null, string? FailureReason = null, string? Detail = null) : TrayCommand;

/// <summary>
/// Represents an agent ready notification sent from the tray to the agent.
/// </summary>
/// <param name="CanActOnPlatform">Indicates whether the agent can act on the platform.</param>
/// <param name="SignedInUser">The user that is currently signed in.</param>
/// <param name="PlatformId">The platform identifier.</param>
/// <param name="Licence">The licence decision, if any.</param>
public sealed record AgentReady(bool CanActOnPlatform, string SignedInUser, string PlatformId,
    LicenceDecision? Licence = null) : TrayCommand;

/// <summary>The user's answer to a pending offer, addressed by document path.</summary>
/// <param name="DocumentPath">The local document path the offer is for.</param>
/// <param name="Response">The user's response to the offer.</param>
public sealed record RespondToOffer(string DocumentPath, OfferResponse Response) : TrayCommand;

/// <summary>No offer pending: check this document in right now.</summary>
/// <param name="DocumentPath">The local document path to check in.</param>
public sealed record CheckInNow(string DocumentPath) : TrayCommand;

/// <summary>Discard a checked-out document's changes without checking it in.</summary>
/// <param name="DocumentPath">The local document path to discard.</param>
public sealed record DiscardCheckout(string DocumentPath) : TrayCommand;

/// <summary>Pause or resume background polling.</summary>
/// <param name="Paused">True to pause polling, false to resume.</param>
public sealed record SetPaused(bool Paused) : TrayCommand;

/// <summary>Request a <see cref="StatusSnapshot"/>.</summary>
public sealed record RequestStatus : TrayCommand;
