namespace Latch.Core.Configuration;

/// <summary>
/// One place an agent configuration could come from, in the order it could come: policy, then the
/// machine's config file, then discovery. The precedence order is explicit rather than determined
/// by which reader ran first, so it lives here beside the values it orders.
/// </summary>
public sealed record AgentConfigCandidate(string Source, string? TenantId, string? ClientId)
{
    /// <summary>True when this source names both a tenant and a client - the only thing that ranks it.</summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(ClientId);
}

/// <summary>
/// The selection rule: the first source, in priority order, with a complete pair wins, so a
/// complete pair from a lesser source beats a partial pair at a higher one.
///
/// <para>It silently merges neither tenant field - a partial higher source can never be patched
/// by a lesser one.</para>
/// </summary>
public static class AgentConfigPrecedence
{
    /// <summary>
    /// The winner among <paramref name="candidates"/> (listed in priority order), or
    /// <c>null</c> when none is complete.
    /// </summary>
    public static AgentConfigCandidate? Resolve(IEnumerable<AgentConfigCandidate> candidates) =>
        candidates.FirstOrDefault(c => c.IsComplete);

    /// <summary>
    /// One plain line naming what won and what it beat, so a value an operator reads as odd can be
    /// placed without re-reading every config.
    /// </summary>
    public static string Explain(IReadOnlyList<AgentConfigCandidate> candidates)
    {
        // Candidates before the winner are listed as skipped, even ones partly filled in, so an
        // operator can see a partial higher source that was passed over.
        var winner = Resolve(candidates);
        var skipped = string.Join(", ",
            candidates.TakeWhile(c => !ReferenceEquals(c, winner))
                .Select(c => $"{c.Source} ({Describe(c)})"));

        // With no winner, TakeWhile compares each candidate against null and skips all of them;
        // this branch then lists every source as tried instead.
        return winner is null
            ? $"no agent configuration found; tried: {string.Join(", ", candidates.Select(c => $"{c.Source} ({Describe(c)})"))}"
            : $"using {winner.Source}{(skipped.Length > 0 ? $"; skipped {skipped}" : string.Empty)}";
    }

    /// <summary>
    /// Each of the four blank/filled combinations has its own label, so the switch covers every
    /// case.
    /// </summary>
    private static string Describe(AgentConfigCandidate c) =>
        (string.IsNullOrWhiteSpace(c.TenantId), string.IsNullOrWhiteSpace(c.ClientId)) switch
        {
            (true, true) => "absent",
            (false, true) => "tenant id only",
            (true, false) => "client id only",
            (false, false) => "complete",
        };
}
