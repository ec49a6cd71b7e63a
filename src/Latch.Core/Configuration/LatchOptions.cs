using System.Text.Json.Serialization;

namespace Latch.Core.Configuration;

public sealed class LatchOptions
{
    /// <summary>
    /// The setters below copy into a fresh set with this comparer, because a deserialised or
    /// caller-supplied set may compare case-sensitively; a null assigned here becomes an empty set.
    /// </summary>
    private HashSet<string> _editorAllowlist = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, ApplicationPolicy> _applicationPolicies =
        new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _alwaysExcludedProcesses = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _excludedExtensions = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _excludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts the characters before a trailing '*', so "abc*" passes Validate and "ab*" is
    /// rejected.
    /// </summary>
    public const int MinimumWildcardPrefix = 3;

    public TimeSpan QuiescenceWindow { get; set; } = TimeSpan.FromSeconds(3);
    public TimeSpan SidecarCloseGrace { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan UploadPollInterval { get; set; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan UploadConfirmationTimeout { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan StalledLockResolutionTimeout { get; set; } = TimeSpan.FromMinutes(10);
    public bool NotifyOnStalledCheckIn { get; set; } = true;
    public TimeSpan UserGrantedLockIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan AcquireDeferralTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a user-facing action waits for the user to respond before it
    /// is abandoned and treated as "No".
    /// </summary>
    public TimeSpan OfferTimeout { get; set; } = TimeSpan.FromSeconds(20);

    public UnknownProcessPolicy UnknownProcessPolicy { get; set; } = UnknownProcessPolicy.Ignore;
    public OfficeFormatPolicy OfficeFormatPolicy { get; set; }
    public TimeSpan AcquireTimeout { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Process names (without the .exe suffix) treated as known editors.
    /// Matching is case-insensitive. Each entry may end in a '*' wildcard,
    /// so a single entry such as "gimp-*" covers gimp-3, gimp-2.10 and
    /// every other installed version.
    /// </summary>
    public HashSet<string> EditorAllowlist
    {
        get => _editorAllowlist;
        set => _editorAllowlist = new HashSet<string>(
            value ?? [], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The configured decision for specific processes. Consulted before the
    /// allowlist, so an entry decides for an application outright: Ignore
    /// means it is never locked, and it may even name an application already
    /// on the allowlist in order to opt it back out.
    ///
    /// Keys are case-insensitive process names and may end in '*'.
    /// </summary>
    public Dictionary<string, ApplicationPolicy> ApplicationPolicies
    {
        get => _applicationPolicies;
        set => _applicationPolicies = new Dictionary<string, ApplicationPolicy>(
            value ?? new Dictionary<string, ApplicationPolicy>(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The policy file is consulted first, and the local entry is used only when it has no match
    /// for the process.
    /// </summary>
    public ApplicationPolicy? FindApplicationPolicy(string? process) =>
        Policy.FindApplicationPolicy(process) ?? FindLocalApplicationPolicy(process);

    /// <summary>
    /// The decision recorded by config.json alone, so a caller can tell
    /// "set in config.json" apart from "arrived through the policy file".
    /// </summary>
    public ApplicationPolicy? FindLocalApplicationPolicy(string? process)
    {
        // An exact key wins over wildcards, and among wildcards the longest wins, so both "gimp-*"
        // and "gimp-3" can coexist.
        var key = MatchingKey(_applicationPolicies.Keys, process);
        return key is null ? null : _applicationPolicies[key];
    }

    /// <summary>
    /// The settings pushed down by an administrator's policy file. Empty on
    /// a machine nobody manages; every accessor below prefers its value over
    /// the local one, and <see cref="ApplyPolicy"/> writes it. It is never
    /// serialised, so the file cannot be round-tripped back into the
    /// config.json it must never be mixed with.
    /// </summary>
    [JsonIgnore]
    public ManagedPolicy Policy { get; set; } = ManagedPolicy.None;

    /// <summary>
    /// Installs a freshly read policy file, returning true when anything an
    /// agent acts on has changed (so the reaction is worth scheduling at
    /// all).
    ///
    /// The two one-directional guards live here once so every caller gets
    /// them: the destructive pair (unknown-process Lock plus an empty
    /// exclusion list, which would lock OneDrive's own metadata folders) and
    /// the permissive pair (a policy that cleared the exclusions while the
    /// effective unknown-process policy is Lock). The guard applies to the
    /// incoming value before the change is judged, so an ignored Lock is
    /// not reported as a change.
    /// </summary>
    public bool ApplyPolicy(ManagedPolicy next, ICollection<string> problems)
    {
        // This check uses the local exclusion list only, so the incoming Lock is rejected when
        // config.json excludes nothing, whatever the policy itself adds.
        if (next.UnknownProcessPolicy is UnknownProcessPolicy.Lock
            && AlwaysExcludedProcesses.Count == 0)
        {
            problems.Add(
                "UnknownProcessPolicy=Lock was ignored: config.json's " +
                "alwaysExcludedProcesses is empty, so Latch would lock " +
                "every file the sync client downloads");
            // Clearing the field before SameAs means a rejected Lock is not counted as a change.
            next = next with { UnknownProcessPolicy = null };
        }
        else if (next.UnknownProcessPolicy is null
            && next.AdditionalExcludedProcesses.Count == 0
            && Policy.AdditionalExcludedProcesses.Count > 0
            && (Policy.UnknownProcessPolicy ?? UnknownProcessPolicy)
                is UnknownProcessPolicy.Lock)
        {
            problems.Add(
                "Cleared the managed alwaysExcludedProcesses list while " +
                "the machine's effective UnknownProcessPolicy is Lock: that " +
                "would lock the sync client's own downloads, so the managed " +
                "list was ignored — set UnknownProcessPolicy explicitly in " +
                "the managed policy, or leave alwaysExcludedProcesses " +
                "empty");
            // The managed list in force is kept.
            next = next with { AdditionalExcludedProcesses = Policy.AdditionalExcludedProcesses };
        }

        // When nothing differs, Policy keeps its existing instance and the caller is told there is
        // nothing to react to.
        if (next.SameAs(Policy))
            return false;
        Policy = next;
        return true;
    }

    /// <summary>
    /// Policy.Enabled wins over the local Enabled on every consult — never
    /// copied in, so unmanaging restores it.
    /// </summary>
    public bool IsEnabled => Policy.Enabled ?? Enabled;

    /// <summary>
    /// A null field in the policy means "not managed", so the local value shows through, and
    /// removing the policy restores it without copying anything back.
    /// </summary>
    public UnknownProcessPolicy EffectiveUnknownProcessPolicy =>
        Policy.UnknownProcessPolicy ?? UnknownProcessPolicy;

    public OfficeFormatPolicy EffectiveOfficeFormatPolicy =>
        Policy.OfficeFormatPolicy ?? OfficeFormatPolicy;

    public AgentAutoStart EffectiveAgentAutoStart =>
        Policy.AgentAutoStart ?? AgentAutoStart;

    /// <summary>
    /// Whether the notice-and-link update check should run. A policy that
    /// switches it off, or a locally cleared URL, leaves nothing to check.
    /// </summary>
    public bool UpdateCheckEnabled =>
        Policy.DisableUpdateCheck != true
        && !string.IsNullOrWhiteSpace(UpdateCheckUrl);

    /// <summary>
    /// Whether an offer may offer to remember "Yes, per app" for this
    /// process. An application the machine's policy decides outright gets
    /// no remember-offer, and allowUsersToRemember switched off offers a
    /// plain yes/no that stores nothing.
    /// </summary>
    public bool UsersMayRemember(string process) =>
        Policy.AllowUsersToRemember != false
        && Policy.FindApplicationPolicy(process) is null;

    /// <summary>
    /// Effective exclusion test: the managed policy can only add to the
    /// local exclusion list, never remove from it.
    /// </summary>
    public bool IsExcludedProcess(string? process) =>
        process is not null &&
        (_alwaysExcludedProcesses.Contains(process) ||
         Policy.AdditionalExcludedProcesses.Contains(process));

    /// <summary>
    /// The policy explicitly configured for a process, or null when none
    /// applies and the decision falls to the default.
    /// The policy file's decision outranks the local one.
    /// </summary>
    public ApplicationPolicy? ConfiguredPolicyFor(string process)
    {
        // An explicit entry beats the allowlist, so an Ignore entry opts an allowlisted editor
        // back out.
        var configured = FindApplicationPolicy(process);
        if (configured is not null) return configured;
        return InAllowlist(process) ? ApplicationPolicy.Lock : null;
    }

    public ApplicationPolicy EffectivePolicyFor(string process) =>
        ConfiguredPolicyFor(process) ?? EffectiveUnknownProcessPolicy switch
        {
            UnknownProcessPolicy.Ignore => ApplicationPolicy.Ignore,
            UnknownProcessPolicy.Lock => ApplicationPolicy.Lock,
            _ => ApplicationPolicy.Offer
        };

    /// <summary>
    /// Document formats of the co-authoring office applications.
    /// </summary>
    public static IReadOnlySet<string> CoAuthoringFormats { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xltx",
            ".pptx", ".pptm", ".potx"
        };

    public bool IsKnownEditor(string process)
    {
        // Only Lock counts, so an application set to Offer or Ignore is not a known editor even
        // when it is allowlisted.
        var configured = ConfiguredPolicyFor(process);
        return configured == ApplicationPolicy.Lock;
    }

    /// <summary>
    /// Whether the process is an allowlist entry: a name exactly, or a
    /// trailing-'*' wildcard prefix, so "gimp-*" covers every gimp version.
    /// An administrator's allowedProcesses entries are the same kind.
    /// </summary>
    private bool InAllowlist(string process) =>
        MatchingKey(_editorAllowlist, process) is not null ||
        MatchingKey(Policy.AdditionalEditors, process) is not null;

    /// <summary>
    /// The entry that decides for a process among wildcard-capable keys: an
    /// exact match outright, and among wildcard prefixes the longest — the
    /// most specific one, so a "gimp-x*" beats a broader "gimp-*". Null
    /// when nothing matches.
    /// </summary>
    internal static string? MatchingKey(
        IEnumerable<string> entries, string? process)
    {
        // Null or empty names never match, not even a bare "*" entry.
        if (string.IsNullOrEmpty(process)) return null;
        string? best = null;
        foreach (var entry in entries)
        {
            // An exact match returns at once, ahead of any wildcard seen before or after it.
            if (string.Equals(entry, process, StringComparison.OrdinalIgnoreCase))
                return entry;
            // A lone "*" is skipped because of the length check. For example, with "gimp-*" and
            // "gimp-x*" both matching "gimp-x2", the 7-character entry beats the 6-character one.
            if (entry.Length > 1 && entry[^1] == '*' &&
                process.StartsWith(
                    entry[..^1], StringComparison.OrdinalIgnoreCase) &&
                (best is null || entry.Length > best.Length))
                best = entry;
        }
        return best;
    }

    public HashSet<string> AlwaysExcludedProcesses
    {
        get => _alwaysExcludedProcesses;
        set => _alwaysExcludedProcesses = new HashSet<string>(
            value ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public HashSet<string> ExcludedExtensions
    {
        get => _excludedExtensions;
        set => _excludedExtensions = new HashSet<string>(
            value ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public List<string> ExcludedNamePatterns { get; set; } =
    [
        "~$*", ".~lock.*#", "*.tmp", "*.~tmp", "*.partial",
        "*.download", "*.crdownload", "desktop.ini",
        "*.lnk", "*.db", "*.db-journal"
    ];

    public HashSet<string> ExcludedDirectoryNames
    {
        get => _excludedDirectoryNames;
        set => _excludedDirectoryNames = new HashSet<string>(
            value ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public List<SidecarConvention> SidecarConventions { get; set; } =
    [
        new(
            ApplicationName: "AutoCAD",
            DocumentExtensions: [".dwg"],
            SidecarPatterns: ["~${file}"])
    ];

    /// <summary>
    /// Built-in protections this config has been offered: an editor id, a
    /// convention application name or a per-application policy key, in the
    /// forms the merge records. Everything already in here and no longer in
    /// the config is a removal the user made, so upgrading never puts back a
    /// deliberate "no". Null only on a config written before this ledger
    /// existed; such a file is judged against LedgerBaseline096.
    /// </summary>
    public List<string>? BuiltInsOffered { get; set; }

    /// <summary>
    /// The ledger's ids for a defaults set: every editor and convention
    /// application name plus every per-application policy key, in the forms
    /// the merge records. One definition, so the shipped ledger cannot drift
    /// from what the merge writes.
    /// </summary>
    public static IReadOnlyList<string> BuiltInLedger(LatchOptions defaults) =>
        [
            ..defaults.EditorAllowlist.Select(
                e => "editor:" + e),
            ..defaults.SidecarConventions.Select(
                c => "sidecar:" + c.ApplicationName),
            ..defaults.ApplicationPolicies.Keys.Select(
                k => "policy:" + k)
        ];

    /// <summary>
    /// The built-in ledger as shipped up to 0.9.6, assumed for a config
    /// written before the ledger existed.
    /// </summary>
    public static IReadOnlyList<string> LedgerBaseline096 { get; } =
    [
        "editor:notepad", "editor:notepad++", "editor:code",
        "editor:soffice", "editor:soffice.bin", "editor:winword",
        "editor:excel", "editor:powerpnt", "editor:acad", "editor:wordpad",
        "editor:sublime_text", "editor:freecad", "editor:librecad",
        "editor:blender", "editor:gimp-*",
        "sidecar:AutoCAD", "sidecar:LibreOffice"
    ];

    /// <summary>
    /// Additional managed folder roots, e.g. further OneDrive business
    /// accounts.
    /// </summary>
    public List<string> AdditionalSyncRoots { get; set; } = [];

    /// <summary>
    /// Whether active enforcement is on.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// When the agent is started for you.
    /// </summary>
    public AgentAutoStart AgentAutoStart { get; set; } = AgentAutoStart.Always;

    /// <summary>
    /// The address the notice-and-link update check consults. Other
    /// publishers point this at their own repository.
    /// </summary>
    public string UpdateCheckUrl { get; set; } =
        Latch.Core.Configuration.UpdateCheckUrl.Default;
    public TimeSpan UpdateCheckInterval { get; set; } = TimeSpan.FromDays(3);
    public TimeSpan SyncRootRefreshInterval { get; set; } = TimeSpan.FromMinutes(15);

    public void Validate()
    {
        // This uses the effective value, so a Lock that comes from either the policy or the local
        // setting requires the local exclusions.
        if (EffectiveUnknownProcessPolicy == UnknownProcessPolicy.Lock && AlwaysExcludedProcesses.Count == 0)
        {
            throw new InvalidOperationException(
                "UnknownProcessPolicy=Lock requires a non-empty AlwaysExcludedProcesses list. " +
                "Without the sync client excluded, Latch would lock every file OneDrive hydrates.");
        }
        foreach (var entry in EditorAllowlist)
        {
            // A wildcard with a short prefix is rejected here, while MatchingKey would accept it.
            if (entry.Length > 0 && entry[^1] == '*' &&
                entry.Length - 1 < MinimumWildcardPrefix)
            {
                throw new InvalidOperationException(
                    $"EditorAllowlist entry '{entry}' is too broad: a wildcard " +
                    $"needs at least {MinimumWildcardPrefix} characters before " +
                    "the '*'. A near-bare wildcard allowlists almost every " +
                    "writing process.");
            }
        }

        foreach (var entry in ApplicationPolicies.Keys)
        {
            if (entry.Length > 0 && entry[^1] == '*' &&
                entry.Length - 1 < MinimumWildcardPrefix)
            {
                throw new InvalidOperationException(
                    $"ApplicationPolicies entry '{entry}' is too broad: a " +
                    $"wildcard needs at least {MinimumWildcardPrefix} " +
                    "characters before the '*'. A near-bare wildcard would " +
                    "decide for almost every application at once.");
            }
        }
    }
}
