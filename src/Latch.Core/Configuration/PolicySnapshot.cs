namespace Latch.Core.Configuration;

/// <summary>
/// Latch's administrator policy, as registry values: the three boolean and three enum
/// values, and the three string lists, in the shape <see cref="IPolicySource"/>
/// produces and <see cref="ManagedPolicy.From"/> consumes.
/// </summary>
/// <param name="Values">
/// Every value directly under the policy key, by name, whatever its type.
/// </param>
/// <param name="Lists">
/// Every subkey of the policy key: subkey name to its values.
/// </param>
public sealed record PolicySnapshot(
    IReadOnlyDictionary<string, object> Values,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Lists);
