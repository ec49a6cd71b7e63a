namespace Latch.Core.Licensing;

/// <summary>
/// The last answer the licence service gave, and the key used to ask -- the client's licence
/// memory across asks and, for the file-backed cache, across restarts.
/// </summary>
/// <remarks>
/// A null answer here means nothing has been cached, which is not a service that said no.
/// <para>
/// The one record a machine keeps across restarts — the key and the last signed answer under it.
/// Injected rather than written to the registry inside <see cref="LicenceManager"/> so the grace
/// rules are exercised against a plain object and <c>HKLM</c> is touched in exactly one place.
/// </para>
/// </remarks>
public interface ILicenceCache
{
    /// <summary>The last thing the service said, or null if there has never been an answer.</summary>
    /// <remarks>Null when no answer has ever been signed on this machine.</remarks>
    LicenceCheck? LastAnswer { get; }

    /// <summary>
    /// The licence key the client asks with, or null if there is none. Optional because a
    /// call-sign-keyed deployment never asks for one.
    /// </summary>
    string? LicenceKey { get; }

    /// <summary>Remember an answer. Keeps the key already cached.</summary>
    /// <remarks>
    /// Written even for <see cref="LicenceVerdict.GraceExpired"/> and
    /// <see cref="LicenceVerdict.Refused"/>, because only the signed server answer can open an offline
    /// window again — there is no other path back to good state without a connection.
    /// </remarks>
    void SaveAnswer(LicenceCheck answer);

    /// <summary>
    /// Remember a licence key, and forget the answer cached under the old one -- an answer about
    /// one key is not an answer about another.
    /// </summary>
    /// <remarks>
    /// Persists the licence key; it is not derived from the answer.
    /// </remarks>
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
