using Latch.Core.Transport;

namespace Latch.Core.Licensing;

/// <summary>
/// The last answer the licence service gave, and the key used to ask -- the client's licence
/// memory across asks and, for the file-backed cache, across restarts.
/// </summary>
/// <remarks>
/// A null answer here means nothing has been cached, which is not a service that said no.
/// </remarks>
public interface ILicenceCache
{
    /// <summary>The last thing the service said, or null if there has never been an answer.</summary>
    LicenceCheck? LastAnswer { get; }

    /// <summary>
    /// The licence key the client asks with, or null if there is none. Optional because a
    /// call-sign-keyed deployment never asks for one.
    /// </summary>
    string? LicenceKey { get; }

    /// <summary>Remember an answer. Keeps the key already cached.</summary>
    void SaveAnswer(LicenceCheck answer);

    /// <summary>
    /// Remember a licence key, and forget the answer cached under the old one -- an answer about
    /// one key is not an answer about another.
    /// </summary>
    void SaveKey(string? key);
}

/// <summary>
/// Remembers only in memory, for the life of the process. For tests: a client that never licenced
/// is still a client, it just says so on every launch.
/// </summary>
public sealed class NullLicenceCache : ILicenceCache
{
    /// <summary>A shared instance.</summary>
    public static readonly NullLicenceCache Instance = new();
    /// <inheritdoc />
    public LicenceCheck? LastAnswer { get; private set; }
    /// <inheritdoc />
    public string? LicenceKey { get; private set; }
    /// <inheritdoc />
    public void SaveAnswer(LicenceCheck answer) => LastAnswer = answer;
    /// <inheritdoc />
    public void SaveKey(string? key) => LicenceKey = key;
}
