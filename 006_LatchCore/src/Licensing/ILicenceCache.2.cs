namespace Latch.Core.Licensing;

/// <summary>
/// The one record a machine keeps across restarts — the key and the last signed answer under it.
/// Injected rather than written to the registry inside <see cref="LicenceService"/> so the grace
/// rules are exercised against a plain object and <c>HKLM</c> is touched in exactly one place.
/// </summary>
public interface ILicenceCache
{
    /// <summary>Empty when the machine has never validated a key — which is not an error.</summary>
    string LicenceKey { get; }

    /// <summary>
    /// Written even for <see cref="LicenceVerdict.GraceExpired"/> and
    /// <see cref="LicenceVerdict.Refused"/>, because only the signed server answer can open an offline
    /// window again — there is no other path back to good state without a connection.
    /// </summary>
    void SaveAnswer(LicenceCheck answer);

    /// <summary>
    /// Persists the licence key; it is not derived from the answer.
    /// </summary>
    void SaveKey(string key);

    /// <summary>Null when no answer has ever been signed on this machine.</summary>
    LicenceCheck? LastAnswer { get; }
}
