namespace Latch.Core;

/// <summary>
/// Windows-path handling that does not depend on the host OS. <c>System.IO.Path</c> on Linux
/// cannot parse <c>D:\dir\file.xlsx</c> or split <c>~$file.docx</c>: it treats the lock file's
/// own name, the envelope's entry names, and every argument we are handed as a single opaque
/// filename, which left the sidecar convention ("a document is open somewhere") inert on Linux
/// unless the path arrived already in slash form. All of these reads are local to Windows, so
/// splitting on both separators is exact rather than approximate.
/// </summary>
public static class WindowsPath
{
    private static readonly char[] Separators = ['\\', '/'];

    public static string GetFileName(string path)
    {
        int i = path.LastIndexOfAny(Separators);
        // With no separator the whole string is the name; a trailing separator yields an empty
        // name. Example: "D:\dir\a.xlsx" gives "a.xlsx".
        return i < 0 ? path : path[(i + 1)..];
    }

    public static string? GetDirectoryName(string path)
    {
        int i = path.LastIndexOfAny(Separators);
        // Using i > 0 means a separator only at index 0 gives null, the same as no separator.
        // "D:\a.xlsx" gives "D:" with no trailing backslash.
        return i > 0 ? path[..i] : null;
    }

    public static string GetExtension(string path)
    {
        string name = GetFileName(path);
        int i = name.LastIndexOf('.');
        // Using i > 0 means a name that starts with a dot, such as ".config", has no extension.
        // "~$file.docx" gives ".docx".
        return i > 0 ? name[i..] : string.Empty;
    }

    public static string GetFileNameWithoutExtension(string path)
    {
        string name = GetFileName(path);
        string ext = GetExtension(name);
        return ext.Length == 0 ? name : name[..^ext.Length];
    }

    /// <summary>
    /// Joins a directory and a file name with a backslash, as Office and every on-disk path in
    /// this codebase uses. If the directory already ends in a separator it is not doubled.
    /// </summary>
    public static string Combine(string directory, string fileName) =>
        string.IsNullOrEmpty(directory) ? fileName : directory.TrimEnd(Separators) + '\\' + fileName;

    /// <summary>
    /// True if <paramref name="path"/> is <paramref name="root"/> or lies beneath it, compared
    /// case-insensitively (NTFS preserves case but does not participate in it) and without
    /// requiring the caller to have normalised the argument's slashes.
    /// </summary>
    public static bool IsWithin(string root, string path)
    {
        string r = root.TrimEnd(Separators).Replace('/', '\\');
        // A root that is empty or only separators matches nothing rather than every path.
        if (r.Length == 0) return false;
        path = path.Replace('/', '\\');
        // The character after the prefix must be a separator, so "C:\dir" does not contain
        // "C:\dir2\a.xlsx".
        return path.StartsWith(r, StringComparison.OrdinalIgnoreCase)
            && (path.Length == r.Length || Separators.Contains(path[r.Length]));
    }
}
