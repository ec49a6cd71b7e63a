using Latch.Core.Capture;

namespace Latch.Core.Detection;

/// <summary>
/// What one observed file operation resolved to.
///
/// <para>Ignored carries <see cref="IgnoreReason"/> rather than being collapsed away, so
/// the diagnostics surface can explain "why did this not fire?" - configurable behaviour
/// (an unknown editor, an excluded path) is otherwise indistinguishable from a fault.</para>
/// </summary>
public sealed record DetectionOutcome(
    DetectionOutcomeKind Kind,
    string? DocumentPath,
    TriggerSource Source,
    bool IsKnownEditor,
    IgnoreReason Reason,
    FileEvent Event
)
{
    /// <summary>
    /// Every ignored outcome carries no document path, no trigger and IsKnownEditor false, so
    /// consumers can rely on the reason alone.
    /// </summary>
    internal static DetectionOutcome Ignored(FileEvent e, IgnoreReason reason) =>
        new(DetectionOutcomeKind.Ignore,
            DocumentPath: null,
            Source: TriggerSource.None,
            IsKnownEditor: false,
            reason,
            e);
}
