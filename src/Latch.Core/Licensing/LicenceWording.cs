namespace Latch.Core.Licensing;

/// <summary>
/// What the status UI calls a licence state -- kept in one place so every UI says the same.
/// </summary>
public static class LicenceWording
{
    /// <summary>
    /// The one-line state an LED and a tooltip carry.
    /// </summary>
    public static string Summary(LicenceDecision decision, Entitlement? entitlement, DateTimeOffset now)
    {
        // Unlike Decide, this takes the entitlement separately, so the trial wording depends on
        // what the caller passes in.
        return decision.Verdict switch
        {
            LicenceVerdict.Licensed when entitlement is { IsTrial: true } =>
                $"Trial: {DaysLeft(entitlement, now)}",
            LicenceVerdict.Licensed => "Licensed",
            LicenceVerdict.Grace => "Can't reach the licence service, still locking for now",
            LicenceVerdict.GraceExpired => "Can't reach the licence service, so new files won't be locked",
            LicenceVerdict.Expired => entitlement is { IsTrial: true }
                ? "Trial ended: new files won't be locked"
                : "Subscription ended: new files won't be locked",
            LicenceVerdict.Refused => "No licence: new files won't be locked",
            _ => "Licence not confirmed: new files won't be locked",
        };
    }

    /// <summary>
    /// Days left until the entitlement ends, rounded up, or "less than an hour left" in its last hour.
    /// </summary>
    public static string DaysLeft(Entitlement entitlement, DateTimeOffset now)
    {
        // With no end date there is nothing to count down, which matches a Licensed verdict with
        // no "valid until".
        if (entitlement.ExpiresAt is not { } until)
        {
            return "no end date";
        }

        var left = until - now;

        if (left <= TimeSpan.Zero)
        {
            return "ended";
        }

        if (left < TimeSpan.FromHours(1))
        {
            return "less than an hour left";
        }

        // Rounded up, so 1h to 24h reads as "1 day left", and 24h plus 1s reads as "2 days left".
        var days = (int)Math.Ceiling(left.TotalDays);

        return days == 1 ? "1 day left" : $"{days} days left";
    }
}
