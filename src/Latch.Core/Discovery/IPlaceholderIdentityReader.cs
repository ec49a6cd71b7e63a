namespace Latch.Core.Discovery;

/// <summary>
/// Reads an on-disk identity from a sync-root placeholder.
/// </summary>
public interface IPlaceholderIdentityReader
{
    /// <summary>
    /// Returns the placeholder's opaque File Identity as lower-case hex, or <c>null</c> when the
    /// folder is not a placeholder, carries no identity, or cannot be read.
    /// </summary>
    string? ReadResourceId(string folderPath);
}
