namespace Latch.Core.Configuration;

/// <summary>
/// Where options that survive a restart are kept.
/// </summary>
/// <remarks>
/// Separate from <see cref="IPolicySource"/> deliberately: policy is read everywhere on
/// startup and never written, where options are read once and then mutated by the interface at
/// runtime — two different lifecycles that should not share an abstraction.
/// </remarks>
public interface IOptionsStore
{
    /// <summary>
    /// Persists <see cref="LatchOptions"/>. Anything that comes from policy is not stored; policy
    /// always wins at read time anyway, so storing it would only create a second copy that could drift.
    /// </summary>
    Task SaveAsync(LatchOptions options, CancellationToken ct = default);
}
