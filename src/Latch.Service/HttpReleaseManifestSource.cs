using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Net.Http.Json;
using Latch.Core.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Latch.Service;

/// <summary>
/// Reads the release manifest over HTTP.
/// </summary>
/// <remarks>
/// <para>
/// The manifest is only as trustworthy as the transport that delivered it:
/// this client fetches it but is not what makes an update safe to install.
/// </para>
/// <para>
/// Registered only when <see cref="LatchOptions.UpdateCheckUrl"/> is set, so a
/// deployment that configures no URL has no client at all rather than one
/// configured with an empty address.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class HttpReleaseManifestSource : IReleaseManifestSource
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly ILogger<HttpReleaseManifestSource> _log;
    private readonly string _url;

    public HttpReleaseManifestSource(string url, ILogger<HttpReleaseManifestSource> log)
    {
        _url = url;
        _log = log;
        // One client per source for the process lifetime, with every request capped at ten
        // seconds.
        _http = new HttpClient { Timeout = Timeout };
    }

    public async Task<ReleaseManifest?> FetchAsync(CancellationToken ct)
    {
        try
        {
            // A response body of JSON null also comes back as null, the same as a failed read.
            return await _http
                .GetFromJsonAsync<ReleaseManifest>(_url, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogDebug(ex, "Could not read the release manifest from {Url}", _url);
            return null;
        }
    }

}

/// <summary>
/// The version record Setup left in the registry.
/// </summary>
/// <remarks>
/// Two answers to "what is installed": the record the installer wrote, and the
/// version of the running binaries. The two disagree exactly when the files on
/// disk are not the ones the installer left here.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class InstalledVersion
{
    public static string FromAssembly() =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static string? FromRegistry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Latch");
            // Blank or non-string values count as not recorded.
            return key?.GetValue("InstalledVersion") is string s && !string.IsNullOrWhiteSpace(s)
                ? s : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The version to believe, and a finding when the two sources disagree -
    /// preferring the record over the binaries.
    /// </summary>
    public static (string Version, string? Finding) Resolve()
    {
        var assembly = FromAssembly();
        var recorded = FromRegistry();
        if (recorded is null)
        {
            // Never recorded: a build that did not come out of the installer.
            return (assembly, null);
        }
        // Compared as exact strings, so "1.4" and "1.4.0" count as a disagreement.
        if (recorded != assembly)
        {
            return (recorded, $"The installer says {recorded} is installed but these binaries report "
                + $"{assembly}. The files on disk are not the ones the installer put there: a failed "
                + "upgrade, or a hand-copied binary. Every version question below depends on which is true.");
        }
        return (recorded, null);
    }
}
