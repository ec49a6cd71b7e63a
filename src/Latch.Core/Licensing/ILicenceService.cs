namespace Latch.Core.Licensing;

/// <summary>
/// Checking is asynchronous and can be cancelled through ct. A result is returned whether the
/// server answered or not.
/// </summary>
public interface ILicenceService
{
    /// <summary>
    /// Asks the server, or decides locally and typically returns <see cref="LicenceVerdict.NeverChecked"/>
    /// when nothing is stored.
    /// </summary>
    Task<LicenceAnswer> CheckAsync(LicenceIdentity identity, CancellationToken ct);
}
