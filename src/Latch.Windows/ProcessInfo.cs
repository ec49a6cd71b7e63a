namespace Latch.Windows;

/// <summary>Identity of a process, with whether the lookup actually succeeded.</summary>
public readonly record struct ProcessInfo(
    string Name,
    int SessionId,
    string? UserSid,
    bool Resolved,
    DateTimeOffset? StartTime = null);
