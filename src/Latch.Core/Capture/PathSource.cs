namespace Latch.Core.Capture;

/// <summary>Where the path of a file event came from.</summary>
public enum PathSource
{
    /// <summary>No path could be resolved for the event.</summary>
    None,

    /// <summary>The path was carried by the event itself.</summary>
    Payload,

    /// <summary>The path was recovered from the map of tracked file objects.</summary>
    ObjectMap,
}
