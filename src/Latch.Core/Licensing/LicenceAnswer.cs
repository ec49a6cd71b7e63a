namespace Latch.Core.Licensing;

/// <summary>
/// What one ask of the licence service can answer with. A discriminated union rather than a
/// nullable entitlement, because "the service is unreachable" must never be able to read the
/// same as "the service said no".
/// </summary>
public abstract record LicenceAnswer
{
    /// <summary>
    /// The constructor is protected so that the only answers there can be are the two nested
    /// records, and a switch over them stays exhaustive.
    /// </summary>
    protected LicenceAnswer() { }

    /// <summary>The service answered. A refusal is an answer with no entitlement.</summary>
    public sealed record Answered(Entitlement? Entitlement, string? Detail = null)
        : LicenceAnswer;

    /// <summary>The service could not be reached. The caller's cached answer still stands.</summary>
    public sealed record Unreachable(string Detail) : LicenceAnswer;
}
