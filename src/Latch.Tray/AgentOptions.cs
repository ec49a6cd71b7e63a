using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Latch.Core.Configuration;
using Microsoft.Win32;

namespace Latch.Tray;

/// <summary>
/// Configuration for connecting the agent to Microsoft 365.
/// </summary>
public sealed class AgentOptions
{
    /// <summary>
    /// The public client the agent signs in with when no other source names
    /// one. It grants nothing on its own and carries no secret.
    /// </summary>
    public const string DefaultClientId = "00000000-0000-0000-0000-000000000000";

    public string TenantId { get; set; } = "organizations";
    public string ClientId { get; set; } = DefaultClientId;

    public string? LicenceKey { get; set; }
    public string? LicenceServiceUrl { get; set; }

    /// <summary>
    /// Only the client is checked; the tenant always has its "organizations" default unless a file
    /// sets it blank.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId);

    /// <summary>The path these options were read from, or null.</summary>
    [JsonIgnore]
    public string? LoadedFrom { get; internal set; }

    /// <summary>
    /// The per-user configuration file.
    /// </summary>
    public static string UserPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Latch", "agent.json");

    /// <summary>
    /// The machine-wide configuration file.
    /// </summary>
    public static string MachinePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Latch", "agent.json");

    /// <summary>
    /// Reads configuration, resolving the sources by precedence.
    ///
    /// A file that wins is used whole rather than merged with another source,
    /// so the value in effect never comes from a source the log does not name.
    /// </summary>
    public static AgentOptions Load(string path = null)
    {
        // An explicit path that fails to read gives defaults, never a fall-back to the user or
        // machine files.
        if (path != null)
        {
            // An explicit path belongs to the caller, not the precedence chain.
            return TryLoad(path) ?? new AgentOptions();
        }

        var user = TryLoad(UserPath);
        var machine = TryLoad(MachinePath);
        var policy = ReadPolicy();

        // Order is precedence: per-user file, machine file, HKLM policy, then the built-in
        // default, which always names a client so at least one row has values.
        var candidates = new List<AgentConfigCandidate>
        {
            new("the per-user agent.json", user?.TenantId, user?.ClientId),
            new("the machine agent.json", machine?.TenantId, machine?.ClientId),
            policy,
            new("the built-in default application", "organizations", DefaultClientId),
        };

        // Explain runs before Resolve so the log records the reasoning even when nothing is
        // chosen.
        PrecedenceExplanation = AgentConfigPrecedence.Explain(candidates);
        var chosen = AgentConfigPrecedence.Resolve(candidates);
        // Resolve may return null; a fresh object then still carries the "organizations" tenant
        // and the default client.
        if (chosen is null)
        {
            return new AgentOptions();
        }

        // Only a file that actually loaded is returned whole, so settings beyond tenant and
        // client, such as scopes or the licence URL, survive; a chosen row with no file behind it
        // falls through to a fresh object.
        if (ReferenceEquals(chosen, candidates[0]) && user is not null)
        {
            return user;
        }
        if (ReferenceEquals(chosen, candidates[1]) && machine is not null)
        {
            return machine;
        }

        // Registry and default candidates carry only tenant and client, so every other option here
        // keeps its built-in default.
        return new AgentOptions
        {
            TenantId = chosen.TenantId,
            ClientId = chosen.ClientId,
            LoadedFrom = chosen.Source,
        };
    }

    /// <summary>How the in-effect configuration was chosen, for the log.</summary>
    public static string PrecedenceExplanation { get; private set; }

    /// <summary>
    /// The licence key set in the machine registry, if any.
    /// </summary>
    public static string? PolicyLicenceKey =>
        ReadMachineString(@"SOFTWARE\Policies\Latch", "LicenceKey")
        ?? ReadMachineString(@"SOFTWARE\Latch", "LicenceKey");

    /// <summary>
    /// An optional <c>HKLM\SOFTWARE\Policies\Latch\ShowFirstRunNotice</c>.
    /// Absent means "not specified at this tier", not false.
    /// </summary>
    public static bool? PolicyShowFirstRunNotice
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Latch");
                // Only a DWORD counts; a string or other type reads as unspecified, and any
                // non-zero value means true.
                return key?.GetValue("ShowFirstRunNotice") is int value ? value != 0 : null;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }
    }

    // These read HKLM only, which standard users cannot write.
    //
    // UnauthorizedAccessException, not just SecurityException: an ACL denial
    // surfaces as the former, and a denied read must not crash the tray.

    private static string? ReadMachineString(string path, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            var value = key?.GetValue(name) as string;
            // Blank values read as absent so the fallback key is consulted; the result is trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static AgentConfigCandidate ReadPolicy()
    {
        const string owner = @"HKLM\SOFTWARE\Latch";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Latch");
            return new AgentConfigCandidate(owner,
                key?.GetValue("TenantId") as string,
                key?.GetValue("ClientId") as string);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Opening an absent key never throws, so a failure here means a
            // policy exists that this account cannot read.
            LastLoadFailure = $"{owner}: {ex.GetType().Name} -- {ex.Message}";
            // The failed policy row still takes its place in the chain with no values, so lower
            // tiers can win.
            return new AgentConfigCandidate(owner, null, null);
        }
    }

    /// <summary>
    /// Why a configuration source could not be read, if one could not.
    /// Distinguishes "no tenant is configured" from "a tenant is configured
    /// but this account cannot see it".
    /// </summary>
    public static string LastLoadFailure { get; private set; }

    private static AgentOptions TryLoad(string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            // Web defaults make property names case-insensitive and camelCase, so "tenantId" and
            // "TenantId" both bind.
            var options = JsonSerializer.Deserialize<AgentOptions>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (options is null)
            {
                // A zero-byte file or a literal null deserializes to null;
                // report it rather than dropping configuration silently.
                LastLoadFailure = path + ": file is empty or holds null";
                return null;
            }
            // Set after deserializing because JsonIgnore keeps a file from supplying it.
            options.LoadedFrom = path;
            return options;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A normal state when no file is deployed.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Left as a failure, not a silent absence, since a file that cannot be read may hold
            // the tenant in force.
            LastLoadFailure = path + ": exists but this user may not read it (check the ACL)";
            return null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Only the last failure is kept; a later source that fails overwrites an earlier
            // message.
            LastLoadFailure = $"{path}: {ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Delegated permissions only.
    /// </summary>
    public string[] Scopes { get; set; } =
    {
        "Files.ReadWrite.All",
        "Sites.ReadWrite.All",
    };

    /// <summary>
    /// Whether the first-run notice is shown. Defaults on.
    /// </summary>
    public bool ShowFirstRunNotice { get; set; } = true;
}
