using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Latch.Core.Configuration;

public sealed class ConfigurationStore : IOptionsStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums are stored as names,
    /// and null members are left out, so BuiltInsOffered stays absent until it is set.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;
    private readonly ILogger _log;
    public static JsonSerializerOptions SerializerOptions => Json;

    public ConfigurationStore(string path, ILogger log)
    {
        _path = path;
        _log = log;
    }

    public async Task<LatchOptions> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
        {
            var defaults = new LatchOptions();
            // What this version ships, recorded before anything is saved so
            // the merge can place everything added after it.
            defaults.BuiltInsOffered =
                [.. LatchOptions.BuiltInLedger(defaults)];
            await SaveAsync(defaults, ct).ConfigureAwait(false);
            return defaults;
        }
        try
        {
            await using var stream = File.OpenRead(_path);
            var loaded = await JsonSerializer.DeserializeAsync<LatchOptions>(stream, Json, ct).ConfigureAwait(false);
            // A file holding the JSON literal null yields defaults without a ledger, and nothing
            // is written back.
            if (loaded is null) return new LatchOptions();

            // Exclusions merged into memory alone do not trigger a save; only a change to the
            // ledger does.
            if (MergeBuiltInDefaults(loaded))
            {
                // Persist the merged defaults. Best-effort: read-only
                // environments still work off the in-memory merge.
                try
                {
                    await SaveAsync(loaded, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.LogWarning(ex,
                        "Could not record newly offered built-ins in {Path}; running with them, and they will be offered again at the next start",
                        _path);
                }
            }
            return loaded;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            _log.LogError(ex,
                "Configuration at {Path} could not be parsed, so EVERY setting in it is being ignored " +
                "and Latch is running on built-in defaults -- including any allowlist entries added by " +
                "answering offer prompts. The file is left as-is for repair",
                _path);
            return new LatchOptions();
        }
    }

    /// <summary>
    /// Merges built-ins shipping after the file was written, under the
    /// offered-once rule: config is data the user edits, and an update is
    /// not allowed to put back something the user deliberately removed.
    ///
    /// Exclusions are always completed. Editors, sidecar conventions and
    /// per-application policies are added only when the ledger has never
    /// offered them, so a deliberate removal survives every future upgrade.
    /// A config written before the ledger existed is judged against
    /// LedgerBaseline096. Afterwards the ledger records every built-in this
    /// version ships.
    ///
    /// Returns true when the ledger changed, so the caller can write the
    /// configuration back.
    /// </summary>
    private bool MergeBuiltInDefaults(LatchOptions loaded)
    {
        // A fresh instance gives this version's shipped values, which act as the reference for the
        // merge.
        var defaults = new LatchOptions();

        // Exclusion lists grow between versions and are merged in whole.
        // Never removes anything.
        var processes = Missing(defaults.AlwaysExcludedProcesses, loaded.AlwaysExcludedProcesses);
        var extensions = Missing(defaults.ExcludedExtensions, loaded.ExcludedExtensions);
        var patterns = defaults.ExcludedNamePatterns
            .Where(p => !loaded.ExcludedNamePatterns.Contains(p, StringComparer.OrdinalIgnoreCase))
            .ToList();
        var directories = Missing(defaults.ExcludedDirectoryNames, loaded.ExcludedDirectoryNames);

        foreach (var p in processes) loaded.AlwaysExcludedProcesses.Add(p);
        foreach (var e in extensions) loaded.ExcludedExtensions.Add(e);
        loaded.ExcludedNamePatterns.AddRange(patterns);
        foreach (var d in directories) loaded.ExcludedDirectoryNames.Add(d);

        var exclusionsAdded = processes.Count + extensions.Count
            + patterns.Count + directories.Count;
        if (exclusionsAdded > 0)
        {
            _log.LogInformation(
                "Config at {Path} predates built-in exclusions that this version ships; merged in {Processes} process(es), {Extensions} extension(s), {Patterns} name pattern(s), {Directories} directory name(s): {Added}",
                _path, processes.Count, extensions.Count, patterns.Count, directories.Count,
                string.Join(", ", [.. processes, .. extensions, .. patterns, .. directories]));
        }

        // Editors and sidecar conventions: merged once per name in the
        // offered ledger.
        var offered = new HashSet<string>(
            loaded.BuiltInsOffered ?? LatchOptions.LedgerBaseline096,
            StringComparer.OrdinalIgnoreCase);

        var editorsAdded = defaults.EditorAllowlist
            .Where(e => !offered.Contains("editor:" + e)
                        && !loaded.EditorAllowlist.Contains(e))
            .ToList();
        foreach (var e in editorsAdded) loaded.EditorAllowlist.Add(e);

        var conventionsAdded = defaults.SidecarConventions
            .Where(c => !offered.Contains(
                    "sidecar:" + c.ApplicationName)
                && !loaded.SidecarConventions.Any(l => string.Equals(
                    l.ApplicationName, c.ApplicationName,
                    StringComparison.OrdinalIgnoreCase)))
            .ToList();
        loaded.SidecarConventions.AddRange(conventionsAdded);

        if (editorsAdded.Count + conventionsAdded.Count > 0)
        {
            _log.LogInformation(
                "This version adds built-in editor(s) and sidecar convention(s) the config at {Path} had not been offered; added: {Added}. Remove any you do not want -- a removal is remembered and not undone by later upgrades",
                _path,
                string.Join(", ", [.. editorsAdded,
                    .. conventionsAdded.Select(c => c.ApplicationName + " (sidecar)")]));
        }

        // Per-application policies arrive the same way, under the ledger's
        // policy: family. When the config already lists the application as
        // an allowlist editor, the allowlist entry wins and the application
        // stays automatic.
        var policiesAdded = new List<string>();
        foreach (var (key, policy) in defaults.ApplicationPolicies)
        {
            if (offered.Contains("policy:" + key))
                continue;
            // When the key is an exact allowlist entry, the automatic editor wins. Only a policy
            // value equal to the shipped one is removed.
            if (loaded.EditorAllowlist.Contains(key))
            {
                if (loaded.ApplicationPolicies.TryGetValue(key, out var existing) &&
                    existing == policy)
                {
                    // Drop a policy entry identical to the shipped one; a
                    // different existing value is user data and is left.
                    loaded.ApplicationPolicies.Remove(key);
                }
                _log.LogInformation(
                    "This version ships {App} set to {Policy}, but the config at {Path} already lists it as an automatic editor; keeping it automatic",
                    key, policy, _path);
                continue;
            }
            // A user value that differs from the shipped one is kept and not reported. An equal
            // value is still listed as applied.
            if (loaded.ApplicationPolicies.TryAdd(key, policy) ||
                loaded.ApplicationPolicies[key] == policy)
                policiesAdded.Add($"{key}={policy}");
        }

        if (policiesAdded.Count > 0)
        {
            _log.LogInformation(
                "This version ships per-application setting(s) the config at {Path} had not been offered; applied: {Added}. Change or remove any you do not want -- a removal is remembered and not undone by later upgrades",
                _path, string.Join(", ", policiesAdded));
        }

        // Built-in editors the ledger has offered before but the config no
        // longer lists were removed deliberately and are not added back.
        var respected = defaults.EditorAllowlist
            .Where(e => offered.Contains("editor:" + e)
                        && !loaded.EditorAllowlist.Contains(e))
            .ToList();
        if (respected.Count > 0)
        {
            _log.LogInformation(
                "Built-in editor(s) absent from the config and NOT added back, because removing one is a deliberate instruction not to lock what it writes: {Editors}",
                string.Join(", ", respected));
        }

        // The union keeps old ids the defaults no longer ship, so a removal stays remembered.
        // Sorting makes the comparison and the saved order independent of input order.
        var newlyOffered = offered
            .Union(LatchOptions.BuiltInLedger(defaults), StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var ledgerChanged = loaded.BuiltInsOffered is null
            || !newlyOffered.SequenceEqual(
                loaded.BuiltInsOffered.OrderBy(
                    x => x, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        loaded.BuiltInsOffered = newlyOffered;
        return ledgerChanged;
    }

    private static List<string> Missing(IEnumerable<string> defaults, ICollection<string> present) =>
        defaults.Where(d => !present.Contains(d)).ToList();

    public async Task SaveAsync(LatchOptions options, CancellationToken ct = default)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // Writing to a sibling file and then moving it over the original means a failure partway
        // through leaves the old config intact, though it may leave a stray ".new" file.
        var temporary = _path + ".new";
        await using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, options, Json, ct).ConfigureAwait(false);
        }

        File.Move(temporary, _path, overwrite: true);
    }

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Latch", "config.json");

    public static string DefaultDatabasePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Latch", "latch.db");
}
