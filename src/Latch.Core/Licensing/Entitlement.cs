namespace Latch.Core.Licensing;

/// <summary>
/// What a licence grants the installation, as the licensing service
/// describes it.
///
/// The client keeps no tier table. It learns whether the installation
/// is entitled and until when, and reports back what that was: a trial
/// that has run out is a different shape from a paid licence that has
/// run out, and the wording to the user has to be able to tell them
/// apart.
///
/// <see cref="Kind"/> is <see cref="TrialKind"/> while the trial is
/// running. That is the only kind the client promises to understand;
/// anything else gets the generic treatment.
/// </summary>
public sealed record Entitlement(
    string Kind,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// That the trial is still running.
    /// </summary>
    public const string TrialKind = "trial";

    /// <summary>
    /// That the entitlement is the trial.
    /// </summary>
    public bool IsTrial =>
        string.Equals(Kind, TrialKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the entitlement is in force at the given moment.
    /// <paramref name="now"/> is what arrives; a test therefore points
    /// the clock past the edge rather than waiting there.
    /// </summary>
    public bool IsCurrentAt(DateTimeOffset now) =>
        ExpiresAt is null || ExpiresAt.Value > now;
}
