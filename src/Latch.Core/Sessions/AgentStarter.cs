using Latch.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Latch.Core.Sessions;

/// <summary>
/// Keeps an agent running for every interactive user signed in at SYSTEM scope whose visible
/// items are still unprotected. This closes the upgrade gap — a user signed in at the moment of an
/// in-place upgrade had no agent at all until their next sign-in — and it does so through the
/// service's own health check rather than asking Windows a question.
/// </summary>
/// <remarks>
/// <para>
/// Two things this deliberately does <b>not</b> rely on, either of which would have been the
/// obvious design:
/// </para>
/// <list type="bullet">
///   <item><description>Session logon notifications (<c>WTSRegisterSessionNotification</c>)
///   need a window handle, so they belong in the agent, and an agent is precisely what is
///   missing.</description></item>
///   <item><description><c>ProfileService.ProfileLoaded</c> is a broadcast event and the service
///   has no subscribers, so enabling Windows Connected User Experiences and Telemetry quietly
///   emptied Task Scheduler's <c>Microsoft\Windows\User Profile Service</c> folder, which is the
///   folder the in-place-upgrade enroller's remediation task lives in.</description></item>
/// </list>
/// <para>
/// A session whose agent cannot act is <b>not</b> started again. <c>LatchAgent.ServeAsync</c>
/// swallows the failure to start the sign-in, reports the unprotected items and returns, so the
/// agent that ran for that user today is still running; starting another one cannot succeed, and
/// doing it on a timer would be 720 pointless launches a day per user. Such sessions are noted
/// once and rely on <see cref="HealthFeed"/>'s existing staleness rule, which already degrades a
/// heartbeat that stops refreshing, on the bridge and on the desktop app.
/// </para>
/// </remarks>
public sealed class AgentStarter
{
    /// <summary>
    /// When agents are only to be started at service start, a health report more than this long
    /// after startup starts nothing.
    /// </summary>
    public static readonly TimeSpan StartupWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long to wait before trying again for a user whose agent was started earlier but is
    /// not running now.
    /// </summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);

    /// <summary>A user whose agent fails to stay up this many times is given up on.</summary>
    public const int MaxAttempts = 3;

    private readonly LatchOptions _options;
    private readonly IAgentLauncher _launcher;
    private readonly TimeProvider _clock;
    private readonly DateTimeOffset _serviceStartedAt;
    private readonly ILogger _log;

    /// <summary>
    /// SIDs are compared ignoring case, so differently cased spellings of one SID share an entry.
    /// </summary>
    private readonly Dictionary<string, Attempts> _attempts =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _noted = new(StringComparer.OrdinalIgnoreCase);

    private sealed record Attempts(int Count, DateTimeOffset Last);

    public AgentStarter(
        LatchOptions options,
        IAgentLauncher launcher,
        DateTimeOffset serviceStartedAt,
        TimeProvider? clock = null,
        ILogger? log = null)
    {
        _options = options;
        _launcher = launcher;
        _serviceStartedAt = serviceStartedAt;
        _clock = clock ?? TimeProvider.System;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>
    /// Considers every SYSTEM-scope session, starting an agent for those that are unprotected and
    /// have no agent that can act. Returns how many were started.
    /// </summary>
    /// <remarks>
    /// Takes SIDs rather than listing <c>SystemSessionEnrollmentSource</c> itself, for the same
    /// reason <see cref="HealthFeed.Write"/> does: that source consumes a single-use
    /// <c>IAsyncEnumerable</c>, and this method runs inside it. The full list is wanted here
    /// regardless of which user raised the report, because of the upgrade gap the agent that cannot
    /// act right now is not necessarily one that ran for this report.
    /// </remarks>
    public int Consider(IEnumerable<string> unprotectedSids)
    {
        // Never returns before any state is read or written, so attempts and notes stay as they
        // were.
        if (_options.EffectiveAgentAutoStart is AgentAutoStart.Never)
        {
            return 0;
        }

        DateTimeOffset now = _clock.GetUtcNow();
        // The window is measured from the given start time, not from construction. Started at
        // 09:00, a report at 09:11 starts nothing.
        if (_options.EffectiveAgentAutoStart == AgentAutoStart.AtServiceStart
            && now - _serviceStartedAt > StartupWindow)
        {
            return 0;
        }

        int started = 0;
        foreach (string sid in unprotectedSids)
        {
            // A user whose agent is running is never launched again and never counts toward
            // MaxAttempts. They are logged once until Forget clears the note.
            if (_launcher.IsRunningFor(sid))
            {
                if (_noted.Add(sid))
                {
                    _log.LogInformation(
                        "An agent is already running for {Sid} but reports it cannot act, so not "
                        + "starting another: this is a sign-in or licence problem rather than a "
                        + "deployment one. They stay reported as unprotected, which is the honest "
                        + "signal", sid);
                }

                continue;
            }

            // Covers both the give-up limit and the RetryInterval wait since the last attempt.
            if (!ShouldTry(sid, now))
            {
                continue;
            }

            // Attempts are numbered from 1 and carry on from any earlier record.
            int attempt = (_attempts.GetValueOrDefault(sid)?.Count ?? 0) + 1;
            // Recorded before TryStart, so a failed start and a successful one both count toward
            // MaxAttempts and both restart the retry wait.
            _attempts[sid] = new Attempts(attempt, now);

            if (_launcher.TryStart(sid, out string detail))
            {
                started++;
                _log.LogWarning(
                    "Started the Latch agent for {Sid} (attempt {Attempt}): they were signed in "
                    + "with no agent able to act, which is the upgrade gap. {Detail}",
                    sid,
                    attempt,
                    detail);
            }
            else
            {
                _log.LogWarning(
                    "Could not start the Latch agent for {Sid} (attempt {Attempt} of "
                    + "{Max}): {Detail}",
                    sid,
                    attempt,
                    MaxAttempts,
                    detail);
            }
        }

        // Counts only launches that TryStart reported as successful.
        return started;
    }

    /// <summary>
    /// Forgets about a user whose condition has cleared, so a future deployment problem for them
    /// is retried afresh rather than starting directly at <see cref="MaxAttempts"/>.
    /// </summary>
    public void Forget(string userSid)
    {
        // Clearing both sets means the next problem starts at attempt 1 and logs the running-agent
        // note again.
        _attempts.Remove(userSid);
        _noted.Remove(userSid);
    }

    private bool ShouldTry(string sid, DateTimeOffset now)
    {
        if (!_attempts.TryGetValue(sid, out Attempts? attempts))
        {
            return true;
        }

        // Count is pushed to MaxAttempts + 1 the first time, so the give-up error is logged once.
        // Example: attempts at 0, 2 and 4 minutes, the error at 6 minutes, then silence.
        if (attempts.Count >= MaxAttempts)
        {
            if (attempts.Count == MaxAttempts)
            {
                _attempts[sid] = attempts with { Count = attempts.Count + 1 };
                _log.LogError(
                    "Giving up starting the Latch agent for {Sid} after {Max} attempts. They are "
                    + "signed in and will NOT be protected until an agent runs for them; the "
                    + "most likely causes are no interactive desktop or an agent that starts and "
                    + "cannot sign in",
                    sid,
                    MaxAttempts);
            }

            return false;
        }

        // The check is inclusive: a last attempt at 10:00 allows another at exactly 10:02.
        return now - attempts.Last >= RetryInterval;
    }
}
