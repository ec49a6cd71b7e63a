namespace Latch.Core.Capture;

/// <summary>
/// Pure rules shared with the drivers' process-attribution caches. Factored out of the ETW
/// source so the reasoning is testable without a trace session.
/// </summary>
public static class ProcessAttribution
{
    /// <summary>
    /// Tolerance applied when comparing a process <c>StartTime</c> to an event time. Far larger than
    /// the relay's few-hundred-millisecond timestamp skew; far smaller than the window a recycled
    /// process id could stay unnoticed.
    /// </summary>
    public static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// True when the process that answered for an event started noticeably <i>after</i> the event.
    /// </summary>
    /// <remarks>
    /// By the time the consumer looks up the PID, the process's <c>StartTime</c> can postdate the
    /// event slightly. An exact comparison would mis-infer that constantly; the recycled-id
    /// confusion this guards against is off by far more than the tolerance.
    /// </remarks>
    public static bool IsRecycledProcessId(DateTimeOffset? startTime, DateTimeOffset eventTime) =>
        startTime is { } s && s - eventTime > StartTimeTolerance;

    /// <summary>
    /// How far the process started after the event — or <c>null</c> when it did not.
    /// </summary>
    /// <remarks>
    /// This measures how often a process appears to start after its own event — a floor, since
    /// the mount-ordering race cannot be distinguished after the fact from any other start time,
    /// but real recycled ids are off by far more and do separate out.
    /// </remarks>
    public static TimeSpan? StartedAfterEventBy(DateTimeOffset? startTime, DateTimeOffset eventTime)
    {
        // An equal start and event time counts as not started after. For example, a start 500ms
        // after the event returns 500ms, and IsRecycledProcessId only reports it once the gap
        // exceeds 2s.
        if (startTime is not { } s || s <= eventTime)
            return null;
        return s - eventTime;
    }
}
