using Latch.Core;
using Latch.Core.Discovery;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.Versioning;

namespace Latch.Platforms.Spo;

/// <summary>
/// Asks the OneDrive sync client what it has mounted.
/// </summary>
/// <remarks>
/// The <c>libraryScope</c> lines in the per-account settings files
/// (<c>%LOCALAPPDATA%\Microsoft\OneDrive\settings\Business*</c>) name exactly
/// which SharePoint libraries are synced and exactly where they live on disk.
///
/// This format is unpublished; when anything is unrecognised, the discovery
/// says so loudly rather than locking the wrong files silently.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class OneDriveSettings
{
    private readonly string _settingsRoot;
    private readonly ILogger<OneDriveSettings> _log;
    private readonly IPlaceholderIdentityReader? _placeholders;

    public OneDriveSettings(
        string? settingsRoot = null,
        ILogger<OneDriveSettings>? log = null,
        IPlaceholderIdentityReader? placeholders = null)
    {
        // A null reader always becomes the Cloud Files reader here, so the null check in
        // DiscoverShortcuts only matters if this default changes.
        _placeholders = placeholders ?? new CloudFilesPlaceholder();
        _settingsRoot = settingsRoot
                        ?? System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                            "Microsoft",
                            "OneDrive",
                            "settings");
        _log = log ?? NullLogger<OneDriveSettings>.Instance;
    }

    /// <summary>
    /// Every SharePoint library this machine syncs, each with the local folder
    /// that shows it, including libraries added as shortcuts under the personal
    /// OneDrive root.
    /// </summary>
    public IReadOnlyList<LibraryBinding> DiscoverLibraries()
    {
        var scopes = ReadScopes();
        // The personal OneDrive scope is kept out of the bindings, but the full list is still
        // passed on because shortcut folders are found beneath it.
        var libraries = scopes.Where(s => !s.IsPersonalOneDrive).ToList();
        foreach (var scope in libraries)
        {
            _log.LogInformation("Bound {Path} -> {Site} / {Library}", scope.LocalPath, scope.SiteTitle, scope.LibraryTitle);
        }

        var bindings = libraries.Select(s => s.ToBinding()).ToList();

        // Libraries added as shortcuts have no libraryScope line of their own;
        // they are found through their folders under the personal root.
        bindings.AddRange(DiscoverShortcuts(scopes));

        // Scopes without bindings means the account is signed in but syncs only the personal root,
        // which is normal, so this is logged as information rather than an error.
        if (scopes.Count > 0 && bindings.Count == 0)
        {
            _log.LogInformation("OneDrive is signed in but no SharePoint libraries are synced");
        }

        return bindings;
    }

    /// <summary>
    /// Library shortcuts that appear as folders directly under the personal
    /// OneDrive root. Each one is found by its placeholder identity and named
    /// from its <c>AddedScope</c>.
    /// </summary>
    private IReadOnlyList<LibraryBinding> DiscoverShortcuts(IReadOnlyList<OneDriveLibraryScope> scopes)
    {
        var added = ReadAddedScopes();
        if (added.Count == 0)
        {
            return System.Array.Empty<LibraryBinding>();
        }

        if (_placeholders is null)
        {
            // Losing a shortcut's identity would mean its files are never
            // locked at all - so this must be heard about, not swallowed.
            _log.LogError(
                "{Count} library shortcut(s) are configured but cannot be located without a placeholder reader; files in them will NOT be locked",
                added.Count);
            return System.Array.Empty<LibraryBinding>();
        }

        var candidates = new List<ShortcutCandidate>();
        // Only folders directly under each personal root are candidates; shortcuts nested deeper
        // are not searched.
        foreach (var root in scopes.Where(s => s.IsPersonalOneDrive))
        {
            foreach (var child in EnumerateChildFolders(root.LocalPath))
            {
                // A failed identity read still adds the folder with a null identity, so
                // ShortcutBindings.Bind can decide by name or report the shortcut as unlocated.
                candidates.Add(new ShortcutCandidate(child, WindowsPath.GetFileName(child), SafeReadResourceId(child)));
            }
        }

        var result = ShortcutBindings.Bind(added, candidates);
        foreach (var bound in result.Bindings)
        {
            _log.LogInformation("Bound shortcut {Path} -> {Drive}", bound.LocalRoot, bound.DisplayName);
        }
        foreach (var missing in result.Unlocated)
        {
            _log.LogError(
                "A library shortcut ({Site}, list {List}) is configured but its folder could not be found under the personal OneDrive root; files in it will NOT be locked",
                missing.SiteUrl, missing.ListId);
        }

        return result.Bindings;
    }

    private IEnumerable<string> EnumerateChildFolders(string root)
    {
        try
        {
            // ToList forces enumeration inside the try, so access errors surface here rather than
            // later in the caller's loop.
            return System.IO.Directory.EnumerateDirectories(root).ToList();
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Could not enumerate {Path} for library shortcuts", root);
            return System.Array.Empty<string>();
        }
    }

    private string? SafeReadResourceId(string folder)
    {
        try
        {
            // The null-forgiving operator holds only because DiscoverShortcuts returns early when
            // there is no reader.
            return _placeholders!.ReadResourceId(folder);
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Could not read the placeholder identity of {Path}", folder);
            return null;
        }
    }

    /// <summary>
    /// Every <c>AddedScope</c> line that can be parsed from the account
    /// settings files.
    /// </summary>
    public IReadOnlyList<OneDriveAddedScope> ReadAddedScopes()
    {
        var added = new List<OneDriveAddedScope>();
        var unparsed = 0;

        foreach (var file in AccountSettingsFiles())
        {
            foreach (var line in ReadLines(file))
            {
                // Lines are pre-filtered case-insensitively; only lines that mention the key but
                // fail to parse count as unparsed and raise the error.
                if (!line.Contains("AddedScope", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (OneDriveAddedScope.TryParse(line, out var value))
                {
                    added.Add(value);
                }
                else
                {
                    unparsed++;
                }
            }
        }

        if (unparsed > 0)
        {
            _log.LogError("{Count} AddedScope line(s) could not be parsed; the OneDrive settings format may have changed. Libraries mounted as shortcuts will NOT be locked", unparsed);
        }

        return added;
    }

    /// <summary>
    /// Every library scope that can be parsed from the account settings files,
    /// the personal OneDrive included. <see cref="DiscoverLibraries"/> keeps
    /// only the SharePoint libraries.
    /// </summary>
    public IReadOnlyList<OneDriveLibraryScope> ReadScopes()
    {
        var scopes = new List<OneDriveLibraryScope>();
        // This early warning is only for the log; AccountSettingsFiles checks again and yields
        // nothing, so ReadAddedScopes returns empty silently.
        if (!System.IO.Directory.Exists(_settingsRoot))
        {
            _log.LogWarning("OneDrive settings not found at {Path}; nothing can be bound", _settingsRoot);
            return scopes;
        }

        var unparsed = 0;
        foreach (var file in AccountSettingsFiles())
        {
            foreach (var line in ReadLines(file))
            {
                if (!line.Contains("libraryScope", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (OneDriveLibraryScope.TryParse(line, out var scope))
                {
                    scopes.Add(scope);
                }
                else
                {
                    unparsed++;
                }
            }
        }

        if (unparsed > 0)
        {
            _log.LogError("{Count} libraryScope line(s) could not be parsed; the OneDrive settings format may have changed. Affected libraries will not be locked", unparsed);
        }

        return scopes;
    }

    private IEnumerable<string> AccountSettingsFiles()
    {
        if (!System.IO.Directory.Exists(_settingsRoot))
        {
            yield break;
        }

        // Only Business* account folders are searched, and only .ini files named as a GUID; other
        // files in them are ignored.
        foreach (var account in System.IO.Directory.EnumerateDirectories(_settingsRoot, "Business*"))
        {
            foreach (var file in System.IO.Directory.EnumerateFiles(account, "*.ini"))
            {
                if (System.Guid.TryParse(System.IO.Path.GetFileNameWithoutExtension(file), out _))
                {
                    yield return file;
                }
            }
        }
    }

    private IEnumerable<string> ReadLines(string path)
    {
        try
        {
            // The settings files are read as UTF-16 little-endian; a wrong encoding would make no
            // line match and the libraries would silently go missing.
            return System.IO.File.ReadAllLines(path, System.Text.Encoding.Unicode);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Could not read {Path}", path);
            return System.Array.Empty<string>();
        }
    }
}
