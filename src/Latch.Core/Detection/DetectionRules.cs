using System.Text.RegularExpressions;
using Latch.Core.Capture;
using Latch.Core.Configuration;

namespace Latch.Core.Detection;

/// <summary>
/// Turns a raw <see cref="FileEvent"/> into a <see cref="DetectionOutcome"/>.
///
/// <list type="bullet">
///   <item>triggers are discrete events: a data write to the document, content
///   <i>renamed into place</i> onto it, or its handle being <i>released</i>;</item>
///   <item>a co-authoring sidecar being created signals its document opened, and the
///   sidecar being deleted or renamed away signals it closed;</item>
///   <item>events outside an interactive session, from excluded processes, without a
///   user, outside a sync root, or in another user's sync root are ignored with a
///   reason.</item>
/// </list>
///
/// <para>Process identity and sync-root membership arrive *pre-resolved* on the event
/// (the capture layer joins them), keeping this class free of I/O so it is exhaustively
/// unit-testable.</para>
/// </summary>
public sealed class DetectionRules
{
    /// <summary>
    /// The order of checks in Classify decides which IgnoreReason is reported when more than one
    /// applies; reordering changes the diagnostics an operator sees.
    /// </summary>
    private readonly LatchOptions _options;
    private readonly SidecarRegistry _sidecars;
    private readonly IReadOnlyList<Regex> _excludedNamePatterns;
    private readonly Func<IReadOnlyCollection<string>> _syncRoots;
    /// <summary>
    /// Optional: when absent, the foreign-root check is skipped and every sync root is treated as
    /// the event user's.
    /// </summary>
    private readonly Func<string, string?>? _rootOwnerOf;

    public DetectionRules(LatchOptions options, SidecarRegistry sidecars, Func<IReadOnlyCollection<string>> syncRoots,
        Func<string, string?>? rootOwnerOf = null)
    {
        _options = options;
        _sidecars = sidecars;
        _syncRoots = syncRoots;
        _rootOwnerOf = rootOwnerOf;
        // Patterns are compiled once here, not per event. They are file-name globs: '*' is any run, '?' one character.
        _excludedNamePatterns = options.ExcludedNamePatterns
            .Select(p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();
    }

    public DetectionOutcome Classify(FileEvent e)
    {
        if (!_options.IsEnabled)
        {
            return DetectionOutcome.Ignored(e, IgnoreReason.Disabled);
        }

        // Session 0 is the non-interactive services session, so an event from it is never
        // attributed to a user.
        if (e.SessionId == 0)
        {
            return DetectionOutcome.Ignored(e, IgnoreReason.NonInteractiveSession);
        }

        // Normalised once and reused for the exclusion check and the editor check, so "WINWORD.EXE
        // " and "WINWORD" match the same entry.
        var processName = NormaliseProcess(e.ProcessName);
        if (_options.IsExcludedProcess(processName))
        {
            return DetectionOutcome.Ignored(e, IgnoreReason.ExcludedProcess);
        }

        if (string.IsNullOrEmpty(e.UserSid))
        {
            // Intent: no principal, no attribution — and fail-quiet beats a wrong upload.
            return DetectionOutcome.Ignored(e, IgnoreReason.UnattributableUser);
        }

        var path = e.EffectivePath;
        if (string.IsNullOrEmpty(path))
        {
            // The record named no file and none held one open: nothing to attribute.
            return DetectionOutcome.Ignored(e, IgnoreReason.UnresolvedPath);
        }

        // This is checked before sidecar resolution, so a sidecar outside every sync root is
        // ignored the same way a document is.
        if (!IsWithinSyncRoot(path))
        {
            return DetectionOutcome.Ignored(e, IgnoreReason.NotInSyncRoot);
        }

        // A sync root that belongs to another user is never attributed to this one.
        var owner = _rootOwnerOf?.Invoke(path);
        // A null owner means unknown, not foreign, and the event passes; only a known owner that
        // differs from the event's user blocks it.
        if (owner is not null
            && !string.Equals(owner, e.UserSid, StringComparison.OrdinalIgnoreCase))
        {
            return DetectionOutcome.Ignored(e, IgnoreReason.ForeignUserRoot);
        }

        // Known-editor status only marks the outcome; an unknown editor's event still goes on to
        // be classified.
        var known = _options.IsKnownEditor(processName);

        // A sidecar is resolved before document eligibility, so its own name and extension never
        // meet the derivative filters; the filters are applied to the document it signals.
        if (_sidecars.TryResolveDocument(path, out var sidecarDocument))
        {
            if (!IsEligibleDocument(sidecarDocument, out var sidecarIneligibleReason))
            {
                return DetectionOutcome.Ignored(e, sidecarIneligibleReason);
            }

            // Only create opens and only delete or rename closes; a write to a sidecar changes
            // nothing and is ignored.
            return e.Kind switch
            {
                FileEventKind.CreateNewFile => new(
                    DetectionOutcomeKind.SidecarOpened,
                    sidecarDocument,
                    TriggerSource.Sidecar,
                    known,
                    IgnoreReason.None,
                    e),
                FileEventKind.DeletePath => new(
                    DetectionOutcomeKind.SidecarClosed,
                    sidecarDocument,
                    TriggerSource.Sidecar,
                    known,
                    IgnoreReason.None,
                    e),
                FileEventKind.RenamePath => new(
                    DetectionOutcomeKind.SidecarClosed,
                    sidecarDocument,
                    TriggerSource.Sidecar,
                    known,
                    IgnoreReason.None,
                    e),
                _ => DetectionOutcome.Ignored(e, IgnoreReason.NotATriggerEvent),
            };
        }

        if (!IsEligibleDocument(path, out var ineligibleReason))
        {
            return DetectionOutcome.Ignored(e, ineligibleReason);
        }

        // Reached only for paths that are not sidecars.
        return e.Kind switch
        {
            // A data overwrite — an editor saving in place ...
            FileEventKind.Write => new(
                DetectionOutcomeKind.DocumentSave,
                path,
                TriggerSource.Write,
                known,
                IgnoreReason.None,
                e),
            // ... or an atomic replace (write-to-temp-then-rename onto the document).
            // Both carry the same trigger: the new content is now on disk.
            FileEventKind.RenamePath => new(
                DetectionOutcomeKind.DocumentSave,
                path,
                TriggerSource.RenameIntoPlace,
                known,
                IgnoreReason.None,
                e),
            // The release trigger: a handle on this path was closed.
            FileEventKind.Cleanup => new(
                DetectionOutcomeKind.HandleReleased,
                path,
                TriggerSource.None,
                known,
                IgnoreReason.None,
                e),
            _ => DetectionOutcome.Ignored(e, IgnoreReason.NotATriggerEvent),
        };
    }

    /// <summary>
    /// Format and directory policy for a document path. For a sidecar it is applied to
    /// the document the sidecar signals, not to the sidecar itself.
    /// </summary>
    private bool IsEligibleDocument(string path, out IgnoreReason reason)
    {
        var extension = WindowsPath.GetExtension(path);
        var fileName = WindowsPath.GetFileName(path);
        // Under Exclude, co-authoring formats are refused before any exclusion
        // list, so CoAuthoringFormat takes precedence over DerivativeFile.
        if (_options.EffectiveOfficeFormatPolicy == OfficeFormatPolicy.Exclude &&
            LatchOptions.CoAuthoringFormats.Contains(extension))
        {
            reason = IgnoreReason.CoAuthoringFormat;
            return false;
        }

        if (_options.ExcludedExtensions.Contains(extension))
        {
            reason = IgnoreReason.DerivativeFile;
            return false;
        }

        if (_excludedNamePatterns.Any(r => r.IsMatch(fileName)))
        {
            reason = IgnoreReason.DerivativeFile;
            return false;
        }

        // A document under any excluded directory name is not the user's document.
        var directory = WindowsPath.GetDirectoryName(path);
        // An empty exclusion set skips the split entirely; with entries, any single directory
        // segment matching is enough.
        if (!string.IsNullOrEmpty(directory) && _options.ExcludedDirectoryNames.Count > 0)
        {
            // Empty segments from doubled or leading separators are dropped so they cannot match
            // an entry.
            var parts = directory.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(_options.ExcludedDirectoryNames.Contains))
            {
                reason = IgnoreReason.DerivativeFile;
                return false;
            }
        }

        reason = IgnoreReason.None;
        return true;
    }

    /// <summary>
    /// The root list is fetched on every call, so roots added or removed at run time take effect on
    /// the next event.
    /// </summary>
    private bool IsWithinSyncRoot(string path) =>
        _syncRoots().Any(root => WindowsPath.IsWithin(root, path));

    /// <summary>
    /// Normalised for exclusion/editor matching: trimmed, with a trailing ".exe" removed.
    /// </summary>
    internal static string? NormaliseProcess(string? processName)
    {
        // Blank and whitespace-only names become null, which the exclusion and editor checks then
        // receive.
        if (string.IsNullOrWhiteSpace(processName))
        {
            return null;
        }

        var trimmed = processName.Trim();
        // Only one trailing ".exe" is removed, case-insensitively: "a.exe.exe" becomes "a.exe".
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^".exe".Length]
            : trimmed;
    }
}
