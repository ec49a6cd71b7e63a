namespace Latch.Core.Capture;

/// <summary>
/// A filesystem change reported by the live watcher.
/// </summary>
public sealed record FileEvent(
    FileEventKind Kind,
    DateTimeOffset Timestamp,
    string Path,
    string? RawPath = null,
    string? TargetPath = null,
    int ProcessId = 0,
    string? ProcessName = null,
    int SessionId = 0,
    string? UserSid = null,
    PathSource PathSource = PathSource.None)
{
    /// <summary>The path the change leaves behind: the target for a rename, otherwise the path.</summary>
    public string? EffectivePath => Kind == FileEventKind.RenamePath ? TargetPath : Path;
}
