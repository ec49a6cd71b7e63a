using Latch.Core.Configuration;
using Latch.Core.Diagnostics;
using Latch.Core.Discovery;
using Latch.Core.Platforms;
using Latch.Ipc;
using Latch.Service;
using Latch.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace Latch.Tests;

[Collection("environment")]
public class HostTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string? _old = Environment.GetEnvironmentVariable(Registry.PathVariable);

    public HostTests() => Environment.SetEnvironmentVariable(Registry.PathVariable, Path.Combine(_dir, "registry.json"));

    public void Dispose() => Environment.SetEnvironmentVariable(Registry.PathVariable, _old);

    [Fact]
    public void Sync_roots_and_policy_are_read_from_the_registry()
    {
        // Holds two sync-root keys, and only the first has UserSyncRoots; the test expects only
        // that one, plus the manual root, to be found. The policy mixes a DWORD, an enum given by
        // name, a key of per-application values and a key holding a numbered list.
        File.WriteAllText(Path.Combine(_dir, "registry.json"), """
            {"HKEY_LOCAL_MACHINE":{"SOFTWARE":{
              "Microsoft":{"Windows":{"CurrentVersion":{"Explorer":{"SyncRootManager":{
                "OneDrive!S-1-5-21-1!Business1":{"DisplayNameResource":"Contoso","UserSyncRoots":{"S-1-5-21-1":"C:\\Users\\ann\\Contoso\\"}},
                "Other!S-1-5-21-2!x":{"Flags":2}}}}}},
              "Policies":{"Latch":{"Enabled":0,"OfficeFormatPolicy":"LockNoCoAuthoringEstate",
                "ApplicationPolicies":{"winword.exe":"Offer"},"AdditionalEditors":{"1":"gimp-*"}}}}}}
            """);
        var options = new LatchOptions { AdditionalSyncRoots = [@"D:\Manual\"] };

        var roots = new SyncRootManagerProvider(options).Discover();
        var policy = new RegistryPolicySource().Read()!;

        // Expected: the trailing backslash is dropped from each path. The provider and SID match
        // the first two '!'-separated parts of the key name, and the SID is also the UserSyncRoots
        // value's name. The manual root follows the discovered one.
        Assert.Equal(
        [
            new SyncRoot(@"C:\Users\ann\Contoso", "OneDrive", SyncProviderKind.CloudFilesApi, "Contoso", "OneDrive!S-1-5-21-1!Business1", "S-1-5-21-1"),
            new SyncRoot(@"D:\Manual", "Manual", SyncProviderKind.Manual),
        ], roots);
        var problems = new List<string>();
        var managed = ManagedPolicy.From(policy.Values, policy.Lists, problems);
        Assert.Empty(problems);
        // winword.exe from the registry is expected to be looked up as winword, without its
        // extension.
        Assert.Equal((false, OfficeFormatPolicy.LockNoCoAuthoringEstate, ApplicationPolicy.Offer, true),
            (managed.Enabled, managed.OfficeFormatPolicy, managed.ApplicationPolicies["winword"], managed.AdditionalEditors.Contains("gimp-*")));

        // Without the file, the policy source returns null and discovery yields only the manually
        // configured root.
        File.Delete(Path.Combine(_dir, "registry.json"));
        Assert.Null(new RegistryPolicySource().Read());
        Assert.Equal([new SyncRoot(@"D:\Manual", "Manual", SyncProviderKind.Manual)], new SyncRootManagerProvider(options).Discover());
        Assert.Equal(("1.0.0", null), InstalledVersion.Resolve());
    }

    [Fact]
    public async Task A_silent_agent_is_an_outage_never_an_answer()
    {
        // The pipe handler does nothing and no agent connects, so every call on the registered
        // user's platform gets no answer. Each operation reports that outage its own way: a null
        // identity, a TransportOrUnknown refusal, an AgentUnavailableException, or an
        // InvalidOperationException naming the release command.
        var platform = new AgentPlatformRouter(new LatchPipeServer((_, _, _) => Task.CompletedTask), Agents(), NullLoggerFactory.Instance)
            .For("ann")!;

        Assert.Equal(LockModel.VersionedCheckout, platform.LockModel);
        Assert.Null(await platform.ResolveAsync(@"C:\Sync\a.txt", CancellationToken.None));
        Assert.Equal(AcquireFailureReason.TransportOrUnknown, (await platform.AcquireAsync(new RemoteItemIdentity("i"), CancellationToken.None)).Reason);
        await Assert.ThrowsAsync<Latch.Core.Platforms.AgentUnavailableException>(() => platform.GetIdentityAsync(new RemoteItemIdentity("i"), CancellationToken.None));
        var release = await Assert.ThrowsAsync<InvalidOperationException>(() => platform.ReleaseAsync(new RemoteItemIdentity("i"), ReleaseMode.CheckIn, "c", CancellationToken.None));
        Assert.Contains("ReleaseCheckIn", release.Message);
        // When no agent has registered for the user, the router returns no platform at all.
        Assert.Null(new AgentPlatformRouter(new LatchPipeServer((_, _, _) => Task.CompletedTask), new AgentRegistry(), NullLoggerFactory.Instance).For("ann"));

        static AgentRegistry Agents()
        {
            var agents = new AgentRegistry();
            agents.Update("ann", new AgentReady(true, "ann@contoso.com", "spo"));
            return agents;
        }
    }

    [Fact]
    public void Two_providers_at_one_path_keep_their_own_roots_across_refreshes()
    {
        var oneDrive = new SyncRoot(@"C:\Sync", "OneDrive", SyncProviderKind.CloudFilesApi);
        var manual = new SyncRoot(@"C:\Sync", "Manual", SyncProviderKind.Manual);
        var later = new SyncRoot(@"D:\Later", "Manual", SyncProviderKind.Manual);
        IReadOnlyCollection<SyncRoot> found = [oneDrive, manual];
        // The lambda captures found, so reassigning it below changes what the next forced refresh
        // discovers. The first two roots share a path but differ in provider, and the test expects
        // both to be kept, in discovery order, next to the new one.
        var watcher = new SyncRootWatcher(() => found);
        watcher.Refresh(force: true);

        found = [oneDrive, manual, later];
        watcher.Refresh(force: true);

        Assert.Equal([oneDrive, manual, later], watcher.Current.Roots);
    }

    [Fact]
    public async Task A_command_that_throws_its_own_cancellation_does_not_stop_the_queue()
    {
        var handled = new TaskCompletionSource<string>();
        // The first item throws OperationCanceledException although the queue's own token is never
        // cancelled. The test expects the second item to be handled within five seconds anyway.
        await using var queue = new Latch.Core.Ipc.SerialCommandQueue<string>((item, _) =>
        {
            if (item == "first")
                throw new OperationCanceledException("an inner timeout");
            handled.TrySetResult(item);
            return Task.CompletedTask;
        }, NullLogger.Instance);

        queue.Enqueue("first");
        queue.Enqueue("second");

        Assert.Equal("second", await handled.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void The_log_file_rolls_at_its_limit_and_keeps_three_generations()
    {
        var path = Path.Combine(_dir, "logs", "service.log");
        // With a 200-byte limit, twelve lines each carrying 40 padding characters overrun the
        // limit several times. The newest line must be in the live file, a .3 generation must
        // exist, and no .4 may be kept.
        using var logs = new FileLoggerProvider(path, maxBytes: 200);
        var log = logs.CreateLogger("Latch.Service.LatchWorker");

        for (var i = 0; i < 12; i++)
            log.LogInformation("line {N} {Padding}", i, new string('x', 40));
        // The test expects trace-level lines to be left out of the file.
        log.LogTrace("not written");

        Assert.Contains("Information LatchWorker: line 11", File.ReadAllText(path));
        Assert.True(File.Exists(path + ".3"));
        Assert.False(File.Exists(path + ".4"));
        Assert.DoesNotContain("not written", File.ReadAllText(path));
    }
}
