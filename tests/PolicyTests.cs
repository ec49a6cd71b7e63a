/*
 * Checks PolicyWatcher, which reads a managed policy snapshot from an IPolicySource and lays it
 * over the locally configured LatchOptions. Refresh reports whether the effective settings
 * changed, and a missing snapshot brings local values back. A Lock policy with nothing excluded
 * locally is refused, managed exclusions survive under Lock, and a read that throws leaves the
 * applied policy in place.
 */
using Latch.Core.Configuration;

namespace Latch.Tests;

public class PolicyTests
{
    /// <summary>
    /// Returns whatever Next yields, where null means no policy is set; Next can be swapped between
    /// refreshes.
    /// </summary>
    private sealed class Source : IPolicySource
    {
        public Func<PolicySnapshot?> Next { get; set; } = () => null;
        public PolicySnapshot Read() => Next()!;
    }

    /// <summary>
    /// Values mix strings and numbers; each named list maps entry names to entries, and there are
    /// no lists unless given.
    /// </summary>
    private static PolicySnapshot Snapshot(Dictionary<string, object> values,
        Dictionary<string, IReadOnlyDictionary<string, string>>? lists = null) =>
        new(values, lists ?? new Dictionary<string, IReadOnlyDictionary<string, string>>());

    [Fact]
    public void Policy_wins_over_config_and_its_removal_gives_config_back()
    {
        var options = new LatchOptions { UnknownProcessPolicy = UnknownProcessPolicy.Ignore };
        var source = new Source
        {
            Next = () => Snapshot(new() { ["UnknownProcessPolicy"] = "Offer", ["DisableUpdateCheck"] = 1 },
                new() { ["AdditionalExcludedProcesses"] = new Dictionary<string, string> { ["1"] = "backup.exe" } }),
        };
        var watcher = new PolicyWatcher(options, source);

        // The first refresh lays the policy over the locally set Ignore. The list entry
        // "backup.exe" then matches the bare process name "backup".
        Assert.True(watcher.Refresh(initial: true));
        Assert.Equal(UnknownProcessPolicy.Offer, options.EffectiveUnknownProcessPolicy);
        Assert.False(options.UpdateCheckEnabled);
        Assert.True(options.IsExcludedProcess("backup"));
        // The same snapshot again changes nothing, so Refresh returns false.
        Assert.False(watcher.Refresh());

        source.Next = () => null;
        Assert.True(watcher.Refresh());
        Assert.Equal(UnknownProcessPolicy.Ignore, options.EffectiveUnknownProcessPolicy);
        Assert.False(options.IsExcludedProcess("backup"));
    }

    [Fact]
    public void Lock_with_nothing_excluded_locally_is_refused()
    {
        var options = new LatchOptions();
        var watcher = new PolicyWatcher(options, new Source
        {
            Next = () => Snapshot(new() { ["UnknownProcessPolicy"] = "Lock", ["Enabled"] = "yes" }),
        });

        // With nothing excluded locally, Lock is refused: Refresh returns false and the effective
        // policy stays at Ignore, while IsEnabled still reads true.
        Assert.False(watcher.Refresh(initial: true));
        Assert.Equal(UnknownProcessPolicy.Ignore, options.EffectiveUnknownProcessPolicy);
        Assert.True(options.IsEnabled);
    }

    [Fact]
    public void Clearing_the_managed_exclusions_under_Lock_keeps_them()
    {
        var options = new LatchOptions { UnknownProcessPolicy = UnknownProcessPolicy.Lock };
        var source = new Source
        {
            Next = () => Snapshot(new() { ["Enabled"] = 1 },
                new() { ["AdditionalExcludedProcesses"] = new Dictionary<string, string> { ["1"] = "backup.exe" } }),
        };
        var watcher = new PolicyWatcher(options, source);
        watcher.Refresh(initial: true);

        // The managed list disappears while Lock is configured locally, yet backup stays excluded.
        source.Next = () => Snapshot(new() { ["Enabled"] = 1 });
        watcher.Refresh();

        Assert.True(options.IsExcludedProcess("backup"));
    }

    [Fact]
    public void An_unreadable_policy_keeps_the_one_in_force()
    {
        var options = new LatchOptions();
        var source = new Source { Next = () => Snapshot(new() { ["Enabled"] = 0 }) };
        var watcher = new PolicyWatcher(options, source);
        watcher.Refresh(initial: true);

        // A read that throws must not count as removal of the policy, which would bring local
        // values back.
        source.Next = () => throw new UnauthorizedAccessException("denied");

        Assert.False(watcher.Refresh());
        Assert.False(options.IsEnabled);
    }
}
