using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;

namespace Latch.Core.Platforms;

/// <summary>
/// Pure throttle policy. 429 and
/// 503 are retryable for every operation; Retry-After maps to
/// IBackoffScheduler.DelayAsync.
///
/// Deliberately not a DelegatingHandler: the Binding-edit PUT has
/// to re-check its precondition after a throttle retry before PUTting
/// again, and it cannot be buffered (the lease stream is consumed), so the
/// &lt;=5-attempt loop lives in SpacesAccount, whose retry granularity is
/// the whole republish path.
/// </summary>
public static class ThrottlePolicy
{
    /// <summary>Initial attempt plus 4 retries.</summary>
    public const int MaxAttempts = 5;

    /// <summary>
    /// Used both when Retry-After is absent and when it yields zero or a past date.
    /// </summary>
    public static readonly TimeSpan DefaultBackoff = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(2);

    public static bool IsThrottled(HttpStatusCode status) =>
        status is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable;

    /// <summary>
    /// Retry-After as a delta wins; a date form is measured against
    /// <paramref name="now"/>; absent or unusable degrades to one
    /// DefaultBackoff; every result is capped at MaxBackoff.
    /// </summary>
    public static TimeSpan BackoffFor(RetryConditionHeaderValue? header, DateTimeOffset now)
    {
        // Delta is preferred over Date; a Date of now plus 90s gives 90s, and a date already
        // passed gives a negative span that the next line replaces.
        TimeSpan delay = header?.Delta
            ?? (header?.Date is { } when ? when - now : (TimeSpan?)null)
            ?? DefaultBackoff;
        // A zero or negative delay would retry immediately against a throttling service, so it
        // becomes the 10s default instead.
        if (delay <= TimeSpan.Zero) delay = DefaultBackoff;
        // Caps a large Retry-After, e.g. 600s becomes 120s; with 5 attempts this bounds waiting at
        // four 2-minute delays.
        return delay > MaxBackoff ? MaxBackoff : delay;
    }
}
