using System.Text;
using System.Text.RegularExpressions;
using Latch.Core.Discovery;

namespace Latch.Platforms.Spo;

/// <summary>
/// One <c>libraryScope</c> line of a OneDrive account settings file: a synced library and the
/// local folder that shows it.
/// </summary>
/// <remarks>
/// The line is <c>libraryScope = </c> followed by space-separated fields, text fields in double
/// quotes. Its order is unpublished, so fields are told apart by their shape: the site address
/// (<c>https://…</c>), the local folder (a drive or UNC path, or a rooted path where that is the
/// file system's form), the site, web and list ids (GUIDs,
/// the list last) and the site and library titles (the other quoted texts, in that order). A line
/// without an address, a folder and a list id is not understood.
/// </remarks>
public sealed record OneDriveLibraryScope(
    string SiteUrl,
    string SiteTitle,
    string LibraryTitle,
    string LocalPath,
    string ListId,
    string? SiteId = null,
    string? WebId = null)
{
    /// <summary>The personal OneDrive: its site lives on the tenant's <c>-my</c> host.</summary>
    public bool IsPersonalOneDrive =>
        Uri.TryCreate(SiteUrl, UriKind.Absolute, out var uri) && uri.Host.Contains("-my.", StringComparison.OrdinalIgnoreCase);

    public static bool TryParse(string line, out OneDriveLibraryScope scope)
    {
        scope = null!;
        if (ScopeFields.Read(line, "libraryScope") is not { } f || f.Url is null || f.Path is null || f.Guids.Count == 0)
            return false;
        scope = new OneDriveLibraryScope(f.Url, f.Texts.ElementAtOrDefault(0) ?? string.Empty,
            f.Texts.ElementAtOrDefault(1) ?? string.Empty, f.Path, f.Guids[^1], f.SiteId, f.WebId);
        return true;
    }

    public LibraryBinding ToBinding() =>
        new(LocalPath, ListId, $"{SiteTitle} / {LibraryTitle}", SiteUrl, SiteId, WebId, ListId);
}

/// <summary>
/// One <c>AddedScope</c> line: a library added to the personal OneDrive as a shortcut. It names
/// the library (address and list id, shaped as in <see cref="OneDriveLibraryScope"/>), the
/// resource id the shortcut folder's placeholder carries (a run of hex digits), and the folder's
/// name (the first other quoted text).
/// </summary>
public sealed record OneDriveAddedScope(
    string SiteUrl,
    string ListId,
    string? ResourceId = null,
    string? Name = null,
    string? SiteId = null,
    string? WebId = null)
{
    public static bool TryParse(string line, out OneDriveAddedScope scope)
    {
        scope = null!;
        if (ScopeFields.Read(line, "AddedScope") is not { } f || f.Url is null || f.Guids.Count == 0)
            return false;
        scope = new OneDriveAddedScope(f.Url, f.Guids[^1], f.Hex, f.Texts.FirstOrDefault(), f.SiteId, f.WebId);
        return true;
    }
}

/// <summary>A folder directly under the personal OneDrive root that may be a library shortcut.</summary>
public sealed record ShortcutCandidate(string FolderPath, string Name, string? ResourceId);

/// <summary>What <see cref="ShortcutBindings.Bind"/> found.</summary>
public sealed record ShortcutBindResult(IReadOnlyList<LibraryBinding> Bindings, IReadOnlyList<OneDriveAddedScope> Unlocated);

/// <summary>Pairs added libraries with the folders that show them.</summary>
public static class ShortcutBindings
{
    /// <summary>
    /// Each added scope takes the folder whose placeholder carries its resource id, or failing
    /// that the folder with its name; a folder serves one scope at most. Scopes with no folder
    /// are returned as unlocated.
    /// </summary>
    public static ShortcutBindResult Bind(IEnumerable<OneDriveAddedScope> added, IEnumerable<ShortcutCandidate> candidates)
    {
        var free = candidates.ToList();
        var bindings = new List<LibraryBinding>();
        var unlocated = new List<OneDriveAddedScope>();
        foreach (var scope in added)
        {
            var folder = free.FirstOrDefault(c => scope.ResourceId is not null
                             && string.Equals(c.ResourceId, scope.ResourceId, StringComparison.OrdinalIgnoreCase))
                         ?? free.FirstOrDefault(c => scope.Name is not null
                             && string.Equals(c.Name, scope.Name, StringComparison.OrdinalIgnoreCase));
            if (folder is null)
            {
                unlocated.Add(scope);
                continue;
            }
            free.Remove(folder);
            bindings.Add(new LibraryBinding(folder.FolderPath, scope.ListId, scope.Name ?? folder.Name,
                scope.SiteUrl, scope.SiteId, scope.WebId, scope.ListId));
        }
        return new ShortcutBindResult(bindings, unlocated);
    }
}

/// <summary>The File Identity a placeholder carries.</summary>
public static class PlaceholderIdentity
{
    /// <summary>The identity as lower-case hex, or null when it is empty.</summary>
    public static string? ExtractResourceId(ReadOnlySpan<byte> identity)
    {
        if (identity.IsEmpty)
            return null;
        var hex = new StringBuilder(identity.Length * 2);
        foreach (var b in identity)
            hex.Append(b.ToString("x2"));
        return hex.ToString();
    }
}

/// <summary>The fields of one settings line, sorted by shape.</summary>
internal sealed record ScopeFields(string? Url, string? Path, List<string> Guids, List<string> Texts, string? Hex)
{
    private static readonly Regex Token = new("\"([^\"]*)\"|(\\S+)");
    private static readonly Regex HexRun = new("^[0-9A-Fa-f]{8,}$");

    public string? SiteId => Guids.Count >= 3 ? Guids[0] : null;
    public string? WebId => Guids.Count >= 3 ? Guids[1] : null;

    public static ScopeFields? Read(string line, string key)
    {
        var equals = line.IndexOf('=');
        if (equals < 0 || !string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
            return null;

        var fields = new ScopeFields(null, null, [], [], null);
        foreach (Match m in Token.Matches(line.Substring(equals + 1)))
        {
            var quoted = m.Groups[1].Success;
            var value = quoted ? m.Groups[1].Value : m.Groups[2].Value;
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                fields = fields with { Url = fields.Url ?? value.TrimEnd('/') };
            else if (Guid.TryParse(value, out var guid))
                fields.Guids.Add(guid.ToString("D"));
            else if (value.Length > 2 && (value[1] == ':' || value.StartsWith(@"\\", StringComparison.Ordinal)
                                          || (System.IO.Path.DirectorySeparatorChar == '/' && value[0] == '/')))
                fields = fields with { Path = fields.Path ?? value.TrimEnd('\\') };
            else if (HexRun.IsMatch(value))
                fields = fields with { Hex = fields.Hex ?? value.ToLowerInvariant() };
            else if (quoted && value.Length > 0 && !long.TryParse(value, out _))
                fields.Texts.Add(value);
        }
        return fields;
    }
}
