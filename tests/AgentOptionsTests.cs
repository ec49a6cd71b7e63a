using Latch.Tray;

namespace Latch.Tests;

/// <summary>Tests that point the process's environment (profile folder, registry stand-in) elsewhere.</summary>
[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection;

[Collection("environment")]
public class AgentOptionsTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Field initializers run before the constructor body overwrites these variables, so the old
    /// values are captured in time for Dispose. A null restores an unset variable.
    /// </summary>
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _oldRegistry = Environment.GetEnvironmentVariable("LATCH_REGISTRY");

    public AgentOptionsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        Environment.SetEnvironmentVariable("LATCH_REGISTRY", Path.Combine(_home, "registry.json"));
        File.WriteAllText(Path.Combine(_home, "registry.json"), """
            {"HKEY_LOCAL_MACHINE":{"SOFTWARE":{
              "Latch":{"TenantId":"policy-tenant","ClientId":"policy-client"},
              "Policies":{"Latch":{"LicenceKey":" POLICY-KEY ","ShowFirstRunNotice":0}}}}}
            """);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Environment.SetEnvironmentVariable("LATCH_REGISTRY", _oldRegistry);
    }

    private void UserFile(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AgentOptions.UserPath)!);
        File.WriteAllText(AgentOptions.UserPath, json);
    }

    [Fact]
    public void A_complete_user_file_wins_whole_and_a_partial_one_loses_to_the_registry()
    {
        // Confirms that UserPath follows XDG_CONFIG_HOME, so the writes below land in the temp
        // folder and not in a real profile.
        Assert.StartsWith(_home, AgentOptions.UserPath);
        UserFile("""{"tenantId":"user-tenant","clientId":"user-client","licenceServiceUrl":"http://127.0.0.1:5071"}""");

        var user = AgentOptions.Load();
        Assert.Equal(("user-tenant", "user-client", "http://127.0.0.1:5071"), (user.TenantId, user.ClientId, user.LicenceServiceUrl));
        Assert.Equal(AgentOptions.UserPath, user.LoadedFrom);

        // An empty clientId makes the file partial. The test expects all three fields, including a
        // null service URL, to come from the registry, not a mix of file and registry values.
        UserFile("""{"tenantId":"user-tenant","clientId":""}""");
        var policy = AgentOptions.Load();
        Assert.Equal(("policy-tenant", "policy-client", null), (policy.TenantId, policy.ClientId, policy.LicenceServiceUrl));
        Assert.Contains("skipped the per-user agent.json (tenant id only)", AgentOptions.PrecedenceExplanation);

        Assert.Equal("POLICY-KEY", AgentOptions.PolicyLicenceKey);
        Assert.False(AgentOptions.PolicyShowFirstRunNotice);
    }

    [Fact]
    public void With_no_source_the_built_in_application_is_used_and_a_broken_file_is_reported()
    {
        // The registry file is removed and agent.json is unparseable. The expected result is the
        // built-in tenant and client, with the failure recorded as the file path followed by the
        // exception type.
        File.Delete(Path.Combine(_home, "registry.json"));
        UserFile("{ not json");

        var options = AgentOptions.Load();

        Assert.Equal(("organizations", AgentOptions.DefaultClientId), (options.TenantId, options.ClientId));
        Assert.StartsWith(AgentOptions.UserPath + ": JsonException", AgentOptions.LastLoadFailure);
        Assert.Null(AgentOptions.PolicyLicenceKey);
    }
}
