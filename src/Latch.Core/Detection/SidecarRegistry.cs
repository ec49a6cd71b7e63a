using System.Diagnostics.CodeAnalysis;
using Latch.Core.Configuration;

namespace Latch.Core.Detection;

/// <summary>
/// Maps co-authoring sidecar paths back onto the document they signal.
///
/// <para>A sidecar convention is a pair <c>(document extensions, sidecar patterns)</c>.
/// The pattern <c>"~${file}"</c> with extensions <c>{ .docx, .docm }</c> declares that a
/// <c>&lt;stem&gt;.docx</c> or <c>&lt;stem&gt;.docm</c> is signalled by a sidecar named
/// <c>~$&lt;stem&gt;.docx</c> or <c>~$&lt;stem&gt;.docm</c> in the same directory. The
/// convention is defined once, rather than as a flat list of per-extension literals, so
/// adding a format is one entry and the two directions — building a sidecar name and
/// recovering a document — cannot drift apart.</para>
///
/// <para>The pattern language is deliberately minimal: two placeholders, literal text
/// everywhere else. <c>{name}</c> stands for the document stem (the file name without its
/// last extension) and <c>{file}</c> for the whole file name; a pattern uses one or the
/// other.</para>
/// </summary>
public sealed class SidecarRegistry
{
    private readonly IReadOnlyList<SidecarConvention> _conventions;

    public SidecarRegistry(IEnumerable<SidecarConvention> conventions)
    {
        // The sequence is copied once, so later changes to the caller's collection do not change
        // matching.
        _conventions = conventions.ToList();
    }

    /// <summary>
    /// Resolves a path that may be a co-authoring sidecar to the document it signals.
    /// Returns false for any path that is not one of our sidecars — including an ordinary
    /// document.
    /// </summary>
    public bool TryResolveDocument(string path, [NotNullWhen(true)] out string? documentPath)
    {
        documentPath = null;
        var directory = WindowsPath.GetDirectoryName(path);
        var fileName = WindowsPath.GetFileName(path);
        // A path ending in a separator has no file name and can never be a sidecar.
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        // Conventions, extensions and patterns are tried in the order given; the first match wins,
        // so earlier entries take priority when two could both match.
        foreach (var convention in _conventions)
        {
            foreach (var documentExtension in convention.DocumentExtensions)
            {
                foreach (var pattern in convention.SidecarPatterns)
                {
                    // Recover the stem by matching the pattern around its placeholder; every
                    // other literal must match exactly. Rebuilding the candidate from that stem
                    // and comparing back makes the match unambiguous — an impostor cannot
                    // pass by coincidence (fail-quiet: a wrong document is worse than none).
                    if (!TryRecoverStem(fileName, pattern, documentExtension, out var stem))
                    {
                        continue;
                    }

                    // For "~${file}" with ".docx", "~$Report.docx" gives stem "Report", document
                    // "Report.docx", and rebuilding the pattern with them gives "~$Report.docx"
                    // again, which matches.
                    var document = stem + documentExtension;
                    if (!string.Equals(Expand(pattern, stem, document), fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The document sits in the same directory as the sidecar.
                    documentPath = string.IsNullOrEmpty(directory)
                        ? document
                        : WindowsPath.Combine(directory, document);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Every sidecar path a given document is signalled by, across all conventions.
    /// </summary>
    public IEnumerable<string> SidecarsFor(string documentPath)
    {
        var directory = WindowsPath.GetDirectoryName(documentPath);
        var fileName = WindowsPath.GetFileName(documentPath);
        var stem = WindowsPath.GetFileNameWithoutExtension(documentPath);
        var extension = WindowsPath.GetExtension(documentPath);

        foreach (var convention in _conventions)
        {
            // Extensions are matched case-insensitively, as in TryResolveDocument, so "A.DOCX"
            // finds the same sidecars as "a.docx".
            if (!convention.DocumentExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var pattern in convention.SidecarPatterns)
            {
                var sidecarName = Expand(pattern, stem, fileName);
                yield return string.IsNullOrEmpty(directory)
                    ? sidecarName
                    : WindowsPath.Combine(directory, sidecarName);
            }
        }
    }

    /// <summary>True when <paramref name="path"/> is one of our co-authoring sidecars.</summary>
    public bool IsSidecar(string path) => TryResolveDocument(path, out _);

    /// <summary>
    /// Both placeholders are replaced, so a pattern holding both is expanded in full, although
    /// TryRecoverStem captures only one.
    /// </summary>
    private static string Expand(string pattern, string stem, string fileName) =>
        pattern
            .Replace("{name}", stem, StringComparison.Ordinal)
            .Replace("{file}", fileName, StringComparison.Ordinal);

    /// <summary>
    /// Matches <paramref name="fileName"/> against a pattern whose single variable is
    /// either the whole document file name (<c>{file}</c>) or its stem (<c>{name}</c>), and
    /// returns the stem it captured. For <c>{file}</c> the capture must end with
    /// <paramref name="documentExtension"/>, which is then removed.
    /// </summary>
    private static bool TryRecoverStem(
        string fileName,
        string pattern,
        string documentExtension,
        [NotNullWhen(true)] out string? stem)
    {
        stem = null;
        // When a pattern holds both placeholders, {file} is preferred; a pattern with neither
        // fails the index check below.
        var variable = pattern.Contains("{file}", StringComparison.Ordinal) ? "{file}" : "{name}";
        var index = pattern.IndexOf(variable, StringComparison.Ordinal);
        if (index < 0)
        {
            return false;
        }

        var prefix = pattern[..index];
        var suffix = pattern[(index + variable.Length)..];
        // The length check prevents an overlapping prefix and suffix from producing a
        // negative-length capture below.
        if (fileName.Length < prefix.Length + suffix.Length ||
            !fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var captured = fileName[prefix.Length..^suffix.Length];
        // An empty capture would give a document with no stem, so a sidecar name equal to the bare
        // prefix and suffix is refused.
        if (captured.Length == 0)
        {
            return false;
        }

        if (variable == "{file}")
        {
            // The whole file name was captured, so peel the document extension off it to
            // get the stem.
            if (!captured.EndsWith(documentExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // "~$.docx" would leave an empty stem here and is refused.
            captured = captured[..^documentExtension.Length];
            if (captured.Length == 0)
            {
                return false;
            }
        }

        stem = captured;
        return true;
    }
}
