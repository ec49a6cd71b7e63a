namespace Latch.Core.Sessions;

/// <summary>
/// A user-visible message the service has asked an agent to show. Carried on the heartbeat
/// because the service cannot talk to a balloon tip itself: notifications belong to the
/// interactive session the agent runs in, which is exactly why they must not require the
/// agent's per-user COM registration to function at all.
/// </summary>
/// <param name="Severity">How loudly to say it; see <see cref="NotificationSeverity"/>.</param>
/// <param name="OwnerSid">
/// Who the message is about. An agent discards anything not addressed to its own user, so a
/// machine-wide signal can be sent once and reach only whoever it concerns.
/// </param>
/// <param name="DocumentPath">The canonical identity of the document, for correlating repeats.</param>
/// <param name="Title">Short heading, suitable for a balloon tip.</param>
/// <param name="Message">The full explanation, with a next step a non-technical user can act on.</param>
public sealed record LatchNotification(
    NotificationSeverity Severity,
    string OwnerSid,
    string DocumentPath,
    string Title,
    string Message);
