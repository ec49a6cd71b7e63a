namespace Latch.Core.Capture;

/// <summary>
/// A pull stream of filesystem events, or any capture driver that needs incremental completion
/// to resolve a path.
/// </summary>
public interface IFileEventSource : IAsyncDisposable
{
    /// <summary>
    /// Yields events until cancelled.
    /// One consumer per source.
    /// </summary>
    IAsyncEnumerable<FileEvent> ReadAsync(CancellationToken ct);

    /// <summary>Running counters for diagnostics and model fidelity checks. Safe to read concurrently.</summary>
    CaptureStatistics Statistics { get; }
}
