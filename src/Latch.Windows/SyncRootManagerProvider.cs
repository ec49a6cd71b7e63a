/*
 * Builds the list of sync roots by reading the shell's registry of cloud-file roots under HKLM,
 * then appending the manual roots from the options. Every call reads the registry afresh.
 */
using Latch.Core.Configuration;
using Latch.Core.Discovery;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace Latch.Windows;

/// <summary>
/// Sync roots as the shell registers them: one key per root under
/// <c>HKLM\…\Explorer\SyncRootManager</c>, named <c>Provider!UserSid!Account</c>, whose
/// <c>UserSyncRoots</c> subkey maps each owning user's SID to the local folder. Folders an
/// operator lists in <see cref="LatchOptions.AdditionalSyncRoots"/> are added as manual roots.
/// </summary>
public sealed class SyncRootManagerProvider : ISyncRootProvider
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

    private readonly LatchOptions _options;
    private readonly ILogger _log;

    public SyncRootManagerProvider(LatchOptions options, ILogger<SyncRootManagerProvider>? log = null)
    {
        _options = options;
        _log = log ?? (ILogger)NullLogger.Instance;
    }

    public IReadOnlyCollection<SyncRoot> Discover()
    {
        var roots = new List<SyncRoot>();
        using (var manager = Registry.LocalMachine.OpenSubKey(KeyPath))
        {
            // When the SyncRootManager key is absent, manager is null and the loop runs over an
            // empty array, so only manual roots come back. The null-forgiving use inside is
            // reached only when the key was opened.
            foreach (var id in manager?.GetSubKeyNames() ?? [])
            {
                using var entry = manager!.OpenSubKey(id);
                using var userRoots = entry?.OpenSubKey("UserSyncRoots");
                if (userRoots is null)
                {
                    _log.LogDebug("Sync root {Id} has no UserSyncRoots; skipped", id);
                    continue;
                }

                // The provider is the text before the first '!', so "Prov!S-1-5-21-1!acct" gives
                // "Prov"; an id with no '!' gives the whole id.
                var provider = id.Split('!')[0];
                var displayName = entry!.GetValue("DisplayNameResource") as string;
                foreach (var ownerSid in userRoots.GetValueNames())
                {
                    if (userRoots.GetValue(ownerSid) is string path && !string.IsNullOrWhiteSpace(path))
                    {
                        // One root is added per owning user with a non-blank folder, stored
                        // without a trailing separator: "D:\Sync\" becomes "D:\Sync".
                        roots.Add(new SyncRoot(path.TrimEnd('\\', '/'), provider, SyncProviderKind.CloudFilesApi,
                            displayName, id, ownerSid));
                    }
                }
            }
        }

        // Blank entries are dropped, but a manual folder that matches a registered root is not
        // removed, so the same folder can appear twice.
        foreach (var path in _options.AdditionalSyncRoots.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            roots.Add(new SyncRoot(path.TrimEnd('\\', '/'), "Manual", SyncProviderKind.Manual));
        }

        return roots;
    }
}
