namespace Latch.Core.Diagnostics;

/// <summary>
/// Where the running build reads the published release manifest from — injected rather than an
/// HTTP client so the terminal presentation can be driven with a synthetic manifest and a final
/// state that is never reached for real.
/// </summary>
public interface IReleaseManifestSource
{
    /// <summary>Fetches and parses the manifest, or returns null when it is unreachable or absent — the
    /// caller attaches staleness, which the document alone cannot know (it has no clock).</summary>
    Task<ReleaseManifest?> FetchAsync(CancellationToken ct);
}
