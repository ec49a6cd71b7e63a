using System.Runtime.Versioning;
using Latch.Core.Discovery;
using Latch.Core.Licensing;
using Latch.Platforms.Spo;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Latch.Tray;

/// <summary>
/// Turns the write half of Latch on for this user: reads the machine's MSAL configuration,
/// discovers the synced SharePoint libraries, silently acquires a token, and attaches the
/// SharePoint platform to the running <see cref="PlatformAgent"/>.
/// </summary>
/// <remarks>
/// Returns <c>false</c> rather than throwing when sign-in is not possible, so the agent keeps
/// retrying -- an interactive sign-in normally needs a window, and the tray is not always it.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class SpoSignIn
{
    private readonly AgentOptions _options;
    private readonly PlatformAgent _agent;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<SpoSignIn> _log;

    /// <summary>The configuration this was built from.</summary>
    public AgentOptions Options => _options;

    private HttpClient _http = new();

    public SpoSignIn(AgentOptions options, PlatformAgent agent, ILoggerFactory? loggers = null)
    {
        _options = options;
        _agent = agent;
        _loggers = loggers ?? NullLoggerFactory.Instance;
        _log = _loggers.CreateLogger<SpoSignIn>();
    }

    /// <summary>Whether there is enough configuration to even try.</summary>
    public bool IsConfigured => _options.IsConfigured;

    /// <summary>
    /// The SharePoint identity the tokens acquired at sign-in carry, or <c>null</c> when this
    /// user has not signed in. The licence record is served to this machine on its account's
    /// behalf as SYSTEM, which cannot see that account, so the agent reports it instead.
    /// </summary>
    public LicenceIdentity? Identity { get; private set; }

    /// <summary>
    /// Tries a silent sign-in and attaches the platform. The normal path -- the account already
    /// exists because the user is signed into OneDrive.
    /// </summary>
    public Task<bool> TrySilentAsync(CancellationToken ct) => SignInAsync(interactive: false, ct);

    /// <summary>
    /// Shows a sign-in window. Must be called on the UI thread. Used when silent sign-in has
    /// nothing to go on, which happens when OneDrive is not signed in at all.
    /// </summary>
    public Task<bool> InteractiveAsync(CancellationToken ct) => SignInAsync(interactive: true, ct);

    /// <summary>
    /// Discards the HTTP client and tries again. <c>HttpClient</c> rides one connection and
    /// <c>SocketsHttpHandler</c> does not recover one the peer closed while it sits idle, so
    /// after a suspend every request after the first fails the same way until the object is
    /// rebuilt. The agent calls this once a check has failed while the network only just came
    /// up.
    /// </summary>
    public async Task<bool> RecoverAsync(CancellationToken ct)
    {
        _log.LogWarning("Rebuilding the HTTP client and re-acquiring a token");
        // The old client is dropped, not disposed; the platform built by the sign-in below
        // captures this new instance, so the rebuild only reaches requests made after
        // re-attaching.
        _http = new HttpClient();
        return await SignInAsync(interactive: false, ct).ConfigureAwait(false);
    }

    private async Task<bool> SignInAsync(bool interactive, CancellationToken ct)
    {
        if (!_options.IsConfigured)
        {
            // Reports both configuration paths and the last load failure so a user with no client
            // id can see where the settings were looked for.
            _log.LogWarning("No Entra client id configured; this user cannot lock anything. Looked in {User} then {Machine}. {Reason}",
                AgentOptions.UserPath, AgentOptions.MachinePath,
                AgentOptions.LastLoadFailure ?? "Neither file is present.");
            return false;
        }

        try
        {
            // A parent window of 0 means no owner handle is passed, which is why the interactive
            // path must start on the UI thread.
            var auth = new SpoAuthenticator(
                new SpoAuthOptions(_options.TenantId, _options.ClientId, _options.Scopes), parentWindow: 0);

            var token = await auth.GetTokenAsync(interactive, ct).ConfigureAwait(false);
            if (token is null)
            {
                _log.LogWarning(interactive
                    ? "Interactive sign-in returned no token; this user cannot lock anything"
                    : "Silent sign-in found no account to use, so this user cannot lock anything until they sign in. Usually the OneDrive client is signed out -- sign it in, or use 'Sign in to SharePoint' from the Latch menu");
                return false;
            }

            var bindings = new LibraryBindingSource(
                new OneDriveSettings(log: _loggers.CreateLogger<OneDriveSettings>()).DiscoverLibraries);
            // An empty set of libraries is only a warning; the platform is still attached, so
            // sign-in counts as successful with nothing to lock.
            if (bindings.Bindings.Count == 0)
                _log.LogWarning("Signed in, but no SharePoint libraries are synced on this machine");

            var platform = new SpoSyncPlatform(_http, auth, bindings,
                _loggers.CreateLogger<SpoSyncPlatform>());

            // Identity is taken from the account's home id and tenant, so it is null whenever MSAL
            // has no account or no home id, even though a token was obtained.
            Identity = auth.Account?.HomeAccountId is { } home
                ? new LicenceIdentity(home.Identifier, home.TenantId)
                : null;

            // Attached last, after the identity is set, so the agent never runs the platform while
            // the identity is still unset.
            _agent.Attach(platform, auth.Account?.Username);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Sign-in failed; this user will not lock anything");
            // Cleared with the detach so a failed attempt never leaves the identity of an earlier
            // sign-in reported for licensing.
            Identity = null;

            _agent.Detach("sign-in failed");
            return false;
        }
    }
}
