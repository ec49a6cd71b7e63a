using System.Text.Json.Serialization;
using Latch.Core.Persistence;
using Latch.Core.Sessions;

namespace Latch.Ipc;

/// <summary>Polymorphic base: every wire message is one JSON object with a "$type" discriminator.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(StatusSnapshot), "status")]
[JsonDerivedType(typeof(OfferPrompt), "offer")]
[JsonDerivedType(typeof(NotificationMessage), "notification")]
[JsonDerivedType(typeof(PlatformRequest), "platformRequest")]
public abstract record ServiceMessage;

/// <summary>Current service status.</summary>
public sealed record StatusSnapshot(
    bool Enabled,
    bool PlatformConnected,
    string? SignedInUser,
    IReadOnlyList<TrackedFile> Files,
    IReadOnlyList<string> SyncRoots,
    ProtectionSummary Protection) : ServiceMessage;

/// <summary>One tracked file.</summary>
public sealed record TrackedFile(
    string DocumentPath,
    SessionState State,
    LockOrigin Origin,
    bool HasWrites,
    DateTimeOffset StartedAt,
    string? ProcessName,
    string? Detail);

/// <summary>Prompt for the "prevent future locks" offer.</summary>
public sealed record OfferPrompt(
    string DocumentPath,
    string? ProcessName,
    bool AllowRemember,
    bool Retroactive = true) : ServiceMessage;

/// <summary>Notification shown to the user.</summary>
public sealed record NotificationMessage(
    NotificationSeverity Severity,
    string? DocumentPath,
    string Title,
    string Message) : ServiceMessage;
