namespace Latch.Core.Discovery;

/// <summary>One Windows library mapping from an on-device folder to a connector's drive.</summary>
public sealed record LibraryBinding(
    string LocalRoot,
    string DriveId,
    string? DisplayName = null,
    string? SiteUrl = null,
    string? SiteId = null,
    string? WebId = null,
    string? ListId = null,
    bool RequiresCheckOut = false);

/// <summary>A Windows path resolved through a library mapping.</summary>
public sealed record BoundPath(LibraryBinding Binding, string RelativePath);

/// <summary>
/// Maps Windows paths back to the connector library/drive that owns them. This is the only place
/// that translates request paths into drive-relative library paths; callers then speak drive IDs.
/// </summary>
public sealed class LibraryBindingResolver
{
    private readonly IReadOnlyList<LibraryBinding> _bindings;

    public LibraryBindingResolver(IEnumerable<LibraryBinding> bindings) =>
        _bindings = bindings
            .Select(b => b with { LocalRoot = b.LocalRoot.TrimEnd('\\', '/') })
            .OrderByDescending(b => b.LocalRoot.Length)
            .ToList();

    /// <summary>The resolved bindings, longest root first.</summary>
    public IReadOnlyList<LibraryBinding> Bindings => _bindings;

    /// <summary>
    /// Resolve a Windows path to its owning binding. Comparison is case-insensitive and separator
    /// insensitive; paths outside every configured library return null.
    /// </summary>
    public BoundPath? Resolve(string localPath)
    {
        foreach (var binding in _bindings)
        {
            if (!WindowsPath.IsWithin(binding.LocalRoot, localPath)) continue;
            // Example: root "C:\Lib", path "C:\Lib\x\y.docx" gives "x/y.docx".
            var relative = localPath[binding.LocalRoot.Length..].Replace('\\', '/').Trim('/');
            // The library root itself has no drive-relative path and returns null; the search
            // stops here rather than trying a shorter root.
            return relative.Length == 0 ? null : new BoundPath(binding, relative);
        }
        return null;
    }
}
