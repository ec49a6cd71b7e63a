using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;

namespace Latch.Platforms.Spo;

/// <summary>
/// The tenant, application and delegated scopes used to sign in.
/// </summary>
public sealed record SpoAuthOptions(string TenantId, string ClientId, string[] Scopes)
{
    public static readonly string[] DefaultScopes = ["Files.ReadWrite.All", "Sites.ReadWrite.All"];
}

/// <summary>
/// Signs in through the Windows account broker (WAM). An interactive request
/// is made only when the caller explicitly opts into it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SpoAuthenticator
{
    private readonly SpoAuthOptions _options;
    private readonly IPublicClientApplication _app;

    public SpoAuthenticator(SpoAuthOptions options, nint parentWindow = 0)
    {
        _options = options;
        _app = PublicClientApplicationBuilder
            .Create(options.ClientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, options.TenantId, true)
            .WithParentActivityOrWindow(() => parentWindow == 0 ? GetConsoleWindow() : parentWindow)
            .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
            {
                Title = "Latch",
                ListOperatingSystemAccounts = true,
            })
            .Build();
    }

    /// <summary>The account the current session signed in with, once one exists.</summary>
    public IAccount? Account { get; private set; }

    /// <summary>
    /// A token for the configured scopes: silently first, for the account this session already
    /// used, else the one the broker knows, else the account signed in to Windows; then, only when
    /// <paramref name="interactive"/> is set, by prompting. Null when there is no token without a
    /// prompt.
    /// </summary>
    public async Task<string?> GetTokenAsync(bool interactive, CancellationToken ct)
    {
        var account = Account
                      ?? (await _app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault()
                      ?? PublicClientApplication.OperatingSystemAccount;
        try
        {
            var result = await _app.AcquireTokenSilent(_options.Scopes, account).ExecuteAsync(ct).ConfigureAwait(false);
            Account = result.Account;
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            return await InteractiveOrNullAsync(interactive, ct).ConfigureAwait(false);
        }
    }

    private async Task<string?> InteractiveOrNullAsync(bool allowInteractive, CancellationToken ct)
    {
        // Without an explicit opt-in this returns null rather than prompting, so unattended runs
        // never block on sign-in UI.
        if (!allowInteractive)
        {
            return null;
        }

        var result = await _app.AcquireTokenInteractive(_options.Scopes).ExecuteAsync(ct).ConfigureAwait(false);
        // Account is set only after a successful interactive sign-in; a cancelled or failed prompt
        // throws and leaves it as it was.
        Account = result.Account;
        return result.AccessToken;
    }

    // --- console handle for WAM parenting ---
    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();
}
