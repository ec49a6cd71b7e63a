using System.Diagnostics.CodeAnalysis;

namespace Latch.Core.Configuration;

/// <summary>
/// Administrator policy: the settings read from `HKLM\SOFTWARE\Policies\Latch`.
/// </summary>
/// <remarks>
/// If there is no policy, every setting is exactly Latch’s own configuration and
/// nothing else has moved.
/// </remarks>
public sealed record ManagedPolicy
{
    /// <summary>The registry key policy values live under.</summary>
    public const string RegistryPath = @"HKLM\SOFTWARE\Policies\Latch";

    /// <summary>
    /// An empty policy: the settings in force are Latch’s own configuration, unchanged.
    /// </summary>
    public static ManagedPolicy None { get; } = new();

    #region Value names

    /// <summary>The names of the registry values this policy is declared with.</summary>
    public static class Names
    {
        /// <summary>Whether the agent is enabled at all.</summary>
        public const string Enabled = nameof(Enabled);

        /// <summary>
        /// What happens to a locked file opened by a process nothing names. A
        /// <c>REG_SZ</c> holding <c>Ignore</c>, <c>Offer</c> or <c>Lock</c>.
        /// </summary>
        public const string UnknownProcessPolicy = nameof(UnknownProcessPolicy);

        /// <summary>
        /// What happens to the Office formats. A <c>REG_SZ</c> holding one of
        /// <c>Off</c>, <c>Lock</c>, <c>LockLegacy</c>, <c>LockNoCoAuthoringEstate</c>.
        /// </summary>
        public const string OfficeFormatPolicy = nameof(OfficeFormatPolicy);

        /// <summary>
        /// Whether the agent starts itself at logon. A <c>REG_SZ</c> holding
        /// <c>OnRequest</c>, <c>Always</c> or <c>Never</c>.
        /// </summary>
        public const string AgentAutoStart = nameof(AgentAutoStart);

        /// <summary>
        /// Whether the worker shows the “remember this for …” choice. A
        /// <c>REG_DWORD</c>, 0 or 1.
        /// </summary>
        public const string AllowUsersToRemember = nameof(AllowUsersToRemember);

        /// <summary>
        /// Whether the agent skips its check for a published fix. A <c>REG_DWORD</c>,
        /// 0 or 1.
        /// </summary>
        public const string DisableUpdateCheck = nameof(DisableUpdateCheck);

        /// <summary>
        /// Per-process policies, as <c>REG_SZ</c> values under this subkey named after
        /// the process; the value is a <see cref="ApplicationPolicy"/> by name.
        /// </summary>
        public const string ApplicationPolicies = nameof(ApplicationPolicies);

        /// <summary>
        /// Additional known authors, as <c>REG_SZ</c> values under this subkey.
        /// </summary>
        public const string AdditionalEditors = nameof(AdditionalEditors);

        /// <summary>
        /// Processes nothing is ever locked for, as <c>REG_SZ</c> values under this
        /// subkey.
        /// </summary>
        public const string AdditionalExcludedProcesses = nameof(AdditionalExcludedProcesses);
    }

    #endregion

    #region Values

    /// <summary>Whether the agent is enabled at all.</summary>
    public bool? Enabled { get; internal init; }

    /// <summary>What happens to a locked file opened by a process nothing names.</summary>
    public UnknownProcessPolicy? UnknownProcessPolicy { get; internal init; }

    /// <summary>What happens to the Office formats.</summary>
    public OfficeFormatPolicy? OfficeFormatPolicy { get; internal init; }

    /// <summary>Whether the agent starts itself at logon.</summary>
    public AgentAutoStart? AgentAutoStart { get; internal init; }

    /// <summary>Whether the worker shows the “remember this for …” choice.</summary>
    public bool? AllowUsersToRemember { get; internal init; }

    /// <summary>Whether the agent skips its check for a published fix.</summary>
    public bool? DisableUpdateCheck { get; internal init; }

    /// <summary>Per-process policies, keyed by process name (case-insensitive).</summary>
    public IReadOnlyDictionary<string, ApplicationPolicy> ApplicationPolicies { get; internal init; }
        = new Dictionary<string, ApplicationPolicy>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Additional known authors.</summary>
    public IReadOnlySet<string> AdditionalEditors { get; internal init; }
        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Processes nothing is ever locked for.</summary>
    public IReadOnlySet<string> AdditionalExcludedProcesses { get; internal init; }
        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    #endregion

    /// <summary>
    /// Whether this states nothing at all.
    /// </summary>
    public bool IsEmpty =>
        Enabled == null && UnknownProcessPolicy == null && OfficeFormatPolicy == null
        && AgentAutoStart == null && AllowUsersToRemember == null
        && DisableUpdateCheck == null && ApplicationPolicies.Count == 0
        && AdditionalEditors.Count == 0 && AdditionalExcludedProcesses.Count == 0;

    #region Reading

    /// <summary>
    /// Reads an administrator policy from a snapshot of the registry key.
    /// </summary>
    /// <remarks>
    /// A value that is not what it is expected to be is ignored and reported in
    /// <paramref name="problems"/>, so everything else that was understood still
    /// applies. A wildcard too broad to mean anything is rejected for per-process
    /// policies and additional authors.
    /// </remarks>
    /// <param name="values">
    /// Every value directly under the key, by name — whatever types they hold.
    /// </param>
    /// <param name="lists">
    /// Every subkey of the key: subkey name (one of <see cref="Names"/>) to its values.
    /// </param>
    /// <param name="problems">Filled with a description of each value not understood.</param>
    public static ManagedPolicy From(IReadOnlyDictionary<string, object> values,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> lists,
        ICollection<string> problems)
    {
        // Each entry is checked in turn and a bad one is reported and skipped, so one mistyped
        // process name never discards the per-process policies that were understood.
        var applicationPolicies = new Dictionary<string, ApplicationPolicy>(StringComparer.OrdinalIgnoreCase);
        if (Lookup(lists, Names.ApplicationPolicies) is { } perProcess)
        {
            foreach (var (name, raw) in perProcess)
            {
                // The value name is the process and the value is the policy, so "winword.exe" and
                // "WINWORD" land on the same key "winword" and the later one read wins.
                var process = Process(name);
                if (process == null)
                {
                    problems.Add($"{Names.ApplicationPolicies}: an entry with no process name was ignored");
                    continue;
                }
                // Only a trailing '*' counts as a wildcard here; "ab*" has a stem of 2 and is
                // rejected, while "abc*" has 3 and is kept.
                if (TooBroad(process))
                {
                    problems.Add($"{Names.ApplicationPolicies}: '{name}' is too broad (a wildcard needs " +
                                 $"at least {MinimumWildcardStem} characters before the '*') and was ignored");
                    continue;
                }
                if (!TryEnum<ApplicationPolicy>(raw, out var policy))
                {
                    problems.Add($"{Names.ApplicationPolicies}: '{name}' is set to '{raw}', which is " +
                                 "not Lock, Offer or Ignore, and was ignored");
                    continue;
                }
                // Indexer assignment rather than Add, so a duplicate that reduces to the same
                // process overwrites instead of throwing.
                applicationPolicies[process] = policy;
            }
        }

        // Every setting is read independently and left null when absent or not understood, so a
        // null always means the user's own configuration decides that setting.
        return new ManagedPolicy
        {
            Enabled = Flag(values, Names.Enabled, problems),
            UnknownProcessPolicy = Choice<UnknownProcessPolicy>(values, Names.UnknownProcessPolicy, problems),
            OfficeFormatPolicy = Choice<OfficeFormatPolicy>(values, Names.OfficeFormatPolicy, problems),
            AgentAutoStart = Choice<AgentAutoStart>(values, Names.AgentAutoStart, problems),
            AllowUsersToRemember = Flag(values, Names.AllowUsersToRemember, problems),
            DisableUpdateCheck = Flag(values, Names.DisableUpdateCheck, problems),
            ApplicationPolicies = applicationPolicies,
            AdditionalEditors = ProcessList(lists, Names.AdditionalEditors, problems, rejectBroad: true),
            AdditionalExcludedProcesses = ProcessList(lists, Names.AdditionalExcludedProcesses, problems,
                rejectBroad: false),
        };
    }

    /// <summary>
    /// Counts the characters before a trailing '*', so "*" alone has a stem of 0 and is always too
    /// broad.
    /// </summary>
    private const int MinimumWildcardStem = 3;

    /// <summary>
    /// Subkey names are matched case-insensitively, whatever comparer the caller's dictionary uses;
    /// if two keys differ only by case, the first one enumerated is taken.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? Lookup(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> lists, string name)
        => lists.FirstOrDefault(l => string.Equals(l.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Value names are matched case-insensitively too, the same way registry names are; a name that
    /// is absent gives null, which reads as not declared.
    /// </summary>
    private static object? Value(IReadOnlyDictionary<string, object> values, string name)
        => values.FirstOrDefault(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// REG_DWORD 0/1 is the policy, and a REG_SZ "0"/"1" is accepted too — read as what
    /// it says, never as text. Any other width or spelling is reported, and does not
    /// blank the values that were understood.
    /// </summary>
    private static bool? Flag(IReadOnlyDictionary<string, object> values, string name, ICollection<string> problems)
    {
        var raw = Value(values, name);
        switch (raw)
        {
            case null: return null;
            // A REG_DWORD arrives as int; a REG_QWORD or any value other than 0 or 1 falls through
            // and is reported.
            case int dword when dword is 0 or 1: return dword == 1;
            // Surrounding whitespace is tolerated, so " 1 " reads as true; "true" or "yes" are
            // reported instead.
            case string text when text.Trim() is "0" or "1": return text.Trim() == "1";
        }
        problems.Add($"{name} is '{raw}', which is not 0 or 1, and was ignored");
        return null;
    }

    private static T? Choice<T>(IReadOnlyDictionary<string, object> values, string name,
        ICollection<string> problems) where T : struct, Enum
    {
        var raw = Value(values, name);
        if (raw is null) return null;

        // Only text is matched, so a DWORD holding an enum's numeric value is reported rather than
        // cast to a member.
        if (raw is string text && TryEnum<T>(text, out var value)) return value;

        problems.Add($"{name} is '{raw}', which is not one of {string.Join(", ", Enum.GetNames<T>())}, and was ignored");
        return null;
    }

    private static bool TryEnum<T>(string? raw, out T value) where T : struct, Enum
    {
        value = default;
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text)) return false;

        // Names are compared one by one instead of calling Enum.TryParse, which would also accept
        // numbers such as "2" or comma-joined flags.
        foreach (var name in Enum.GetNames(typeof(T)))
        {
            if (!string.Equals(name, text, StringComparison.OrdinalIgnoreCase)) continue;
            // Parsing the declared name rather than the text returns the member exactly as spelled
            // in the enum.
            value = Enum.Parse<T>(name);
            return true;
        }
        return false;
    }

    private static HashSet<string> ProcessList(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> lists, string name,
        ICollection<string> problems, bool rejectBroad)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Lookup(lists, name) is not { } list) return result;

        // Only the data counts for these lists; the value names are ignored, so any naming scheme
        // works.
        foreach (var raw in list.Values)
        {
            var process = Process(raw);
            // A blank entry is dropped without being reported.
            if (process == null) continue;
            if (rejectBroad && TooBroad(process))
            {
                problems.Add($"{name}: '{raw}' is too broad (a wildcard needs at least " +
                             $"{MinimumWildcardStem} characters before the '*') and was ignored");
                continue;
            }
            result.Add(process);
        }
        return result;
    }

    private static string? Process(string? raw)
    {
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        // A trailing ".exe" is dropped so both spellings name one process; ".exe" by itself is
        // left empty and is treated as no name at all.
        if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) text = text[..^4];
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Called only after Process, which never returns an empty string, so name[^1] always has a
    /// character to read.
    /// </summary>
    private static bool TooBroad(string name) => name[^1] == '*' && name.Length - 1 < MinimumWildcardStem;

    #endregion

    #region What is in force

    /// <summary>
    /// The entry in <see cref="ApplicationPolicies"/> <paramref name="process"/> is
    /// named under, or <see langword="null"/> — as
    /// <see cref="LatchOptions.FindApplicationPolicy"/> reads the option.
    /// </summary>
    public ApplicationPolicy? FindApplicationPolicy(string process)
    {
        // Matching is delegated to LatchOptions so a policy entry and a user option resolve a
        // process name the same way, wildcards included.
        var key = LatchOptions.MatchingKey(ApplicationPolicies.Keys, process);
        return key == null ? null : ApplicationPolicies[key];
    }

    /// <summary>
    /// One line per setting the administrator has declared, in the order it is applied.
    /// </summary>
    public IEnumerable<string> Describe()
    {
        // The order here is fixed and collections are sorted, so two policies with the same
        // content always describe alike, and SameAs depends on that.
        if (Enabled is { } enabled)
            yield return $"{Names.Enabled}={enabled}";
        if (UnknownProcessPolicy is { } unknown)
            yield return $"{Names.UnknownProcessPolicy}={unknown}";
        if (OfficeFormatPolicy is { } office)
            yield return $"{Names.OfficeFormatPolicy}={office}";
        if (AgentAutoStart is { } agent)
            yield return $"{Names.AgentAutoStart}={agent}";
        if (AllowUsersToRemember is { } remember)
            yield return $"{Names.AllowUsersToRemember}={remember}";
        if (DisableUpdateCheck is { } update)
            yield return $"{Names.DisableUpdateCheck}={update}";
        // Sorted so that the order of the registry enumeration never makes an unchanged policy
        // look changed.
        foreach (var (name, policy) in ApplicationPolicies.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            yield return $"{Names.ApplicationPolicies}[{name}]={policy}";
        if (AdditionalEditors.Count > 0)
            yield return $"{Names.AdditionalEditors}=" +
                         string.Join(",", AdditionalEditors.Order(StringComparer.OrdinalIgnoreCase));
        if (AdditionalExcludedProcesses.Count > 0)
            yield return $"{Names.AdditionalExcludedProcesses}=" +
                         string.Join(",", AdditionalExcludedProcesses.Order(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Whether this declares exactly what <paramref name="other"/> does.</summary>
    public bool SameAs(ManagedPolicy other) => Describe().SequenceEqual(other.Describe());

    #endregion
}
