using System.Text.Json.Serialization;

namespace Latch.Ipc;

/// <summary>A platform action requested of the platform client.</summary>
public sealed record PlatformRequest(
    string RequestId,
    PlatformOperation Operation,
    string? DocumentPath = null,
    string? ItemId = null,
    string? CTag = null,
    long? Size = null,
    string? Comment = null) : ServiceMessage;
