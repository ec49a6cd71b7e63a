using Latch.Core.Capture;
using Latch.Core.Configuration;
using Latch.Core.Diagnostics;
using Latch.Core.Discovery;
using Latch.Service;
using Latch.Service.StandIns;
using Latch.Core.Persistence;
using Latch.Core.Platforms;
using Latch.Core.Sessions;
using Latch.Ipc;
using Latch.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The one persistent process, hosted as a Windows service.

internal class Program
{
    private static async Task Main(string[] args)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(s => s.ServiceName = "Latch");
        // Debug and above for categories starting with Latch, whatever the general level.
        builder.Logging.AddFilter("Latch", LogLevel.Debug);

        // Everything the service logs ends up here too.
        //
        // Built by hand rather than resolved from the container: the options
        // below need a logger, and ILogger<T> ahead of the container is the
        // wrong end of a dependency.
        FileLoggerProvider fileLogs = new(Path.Combine(
            Path.GetDirectoryName(ConfigurationStore.DefaultPath)!, "service.log"));
        builder.Logging.AddProvider(fileLogs);

        // Before the first write: the data directory is secured before any
        // file is created in it.
        SecureDataDirectory.Ensure(Path.GetDirectoryName(ConfigurationStore.DefaultPath)!);

        ConfigurationStore configurationStore = new(ConfigurationStore.DefaultPath,
            fileLogs.CreateLogger("Latch.ConfigurationStore"));

        // Loaded now, not inside a service: this is the one place that can
        // await.
        LatchOptions options = await configurationStore.LoadAsync();

        PolicyWatcher policyWatcher = new(
            options,
            new RegistryPolicySource(),
            fileLogs.CreateLogger("Latch.Policy"));

        // Before anything below reads the options: managed policy is applied
        // to the loaded values first.
        policyWatcher.Refresh(initial: true);

        // Initialised before the host starts, so the schema exists before any hosted service can
        // touch the lock store.
        SqliteLockStore lockStore = new(ConfigurationStore.DefaultDatabasePath);
        await lockStore.InitialiseAsync();

        // A second store, in the same database file, for the history of
        // finished protection sessions.
        SqliteProtectionHistory protectionHistory = new(ConfigurationStore.DefaultDatabasePath);
        // Shares the database file with the lock store; it is initialised after it, so the two
        // never initialise the file at the same time.
        await protectionHistory.InitialiseAsync();
        // The count is read straight after initialising, so it reflects what was on disk at
        // startup.
        fileLogs.CreateLogger("Latch.ProtectionHistory").LogInformation(
            "Protection history: {Count} finished session(s) in the last {Days} days",
            protectionHistory.LoadedSessions,
            SqliteProtectionHistory.WindowDays);

        builder.Services.AddSingleton<IInteractiveSessionProvider>(new WtsInteractiveSessions());

        // The launcher is built from the container so it gets the host's
        // logger.
        builder.Services.AddSingleton<IAgentLauncher>(sp => new WtsAgentLauncher(logger: sp.GetRequiredService<ILogger<WtsAgentLauncher>>()));

        // Only when a URL is set; otherwise no IReleaseManifestSource is registered, and consumers
        // must cope with it being absent.
        if (!string.IsNullOrWhiteSpace(options.UpdateCheckUrl)) {
            builder.Services.AddSingleton<IReleaseManifestSource>(sp =>
                new HttpReleaseManifestSource(options.UpdateCheckUrl!, sp.GetRequiredService<ILogger<HttpReleaseManifestSource>>()));
        }

        // Validate once the managed policy's values are in place.
        options.Validate();

        // The same instances built and initialised above are registered, so the container never
        // constructs a second store or a second options object.
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(policyWatcher);
        builder.Services.AddSingleton(configurationStore);
        builder.Services.AddSingleton<ILockStore>(lockStore);
        builder.Services.AddSingleton<IProtectionHistory>(protectionHistory);
        builder.Services.AddSingleton<NtPathResolver>();
        builder.Services.AddSingleton<ProcessInfoCache>();
        builder.Services.AddSingleton<ISyncRootProvider, SyncRootManagerProvider>();
        builder.Services.AddSingleton<WatchedRootSnapshot>();

        // The session name and the numeric argument are passed through unchanged to the event
        // source.
        builder.Services.AddSingleton<IFileEventSource>(sp => new EtwFileEventSource(
            sp.GetRequiredService<NtPathResolver>(),
            sp.GetRequiredService<ProcessInfoCache>(),
            "LatchCapture",
            7856ul,
            sp.GetRequiredService<ILogger<EtwFileEventSource>>(),
            sp.GetRequiredService<WatchedRootSnapshot>()));

        // Off Windows there is no ETW, WTS or agent session to start one in: the stand-ins in stubs/
        // take their place, fed from files a person writes.
        if (!OperatingSystem.IsWindows())
        {
            string dataDirectory = Path.GetDirectoryName(ConfigurationStore.DefaultPath)!;
            builder.Services.AddSingleton<IFileEventSource>(sp => new FileEventFeed(
                Environment.GetEnvironmentVariable("LATCH_EVENT_FEED") ?? Path.Combine(dataDirectory, "events.jsonl"),
                sp.GetRequiredService<ILogger<FileEventFeed>>()));
            builder.Services.AddSingleton<IInteractiveSessionProvider>(new SignedInUsersFile(
                Environment.GetEnvironmentVariable("LATCH_SESSIONS") ?? Path.Combine(dataDirectory, "sessions.txt")));
            builder.Services.AddSingleton<IAgentLauncher>(sp => new CommandAgentLauncher(
                Environment.GetEnvironmentVariable("LATCH_AGENT_COMMAND"), sp.GetRequiredService<ILogger<CommandAgentLauncher>>()));
        }

        // The handler resolves LatchWorker on each command rather than at construction, which lets
        // the pipe server and the worker depend on each other through the container.
        builder.Services.AddSingleton(sp => new LatchPipeServer(
            (userSid, command, ct) => sp.GetRequiredService<LatchWorker>().HandleCommandAsync(userSid, command, ct),
            sp.GetRequiredService<ILogger<LatchPipeServer>>()));

        // Notifications go out to the agents over the pipe.
        builder.Services.AddSingleton<ILatchNotifier, PipeNotifier>();

        builder.Services.AddSingleton<AgentRegistry>();
        builder.Services.AddSingleton<ISyncPlatformRouter, AgentPlatformRouter>();
        // The licence check is passed as a method group, so every call reads the registry's
        // current announcement for that account.
        builder.Services.AddSingleton(sp => new SessionManager(
            sp.GetRequiredService<LatchOptions>(),
            sp.GetRequiredService<ISyncPlatformRouter>(),
            sp.GetRequiredService<ILatchNotifier>(),
            TimeProvider.System,
            sp.GetRequiredService<ILogger<SessionManager>>(),
            localFiles: null,
            sp.GetRequiredService<ILockStore>(),
            configurationStore,
            sp.GetRequiredService<IProtectionHistory>(),
            sp.GetRequiredService<AgentRegistry>().LicenceProblem));
        // Registered as a singleton and then as the hosted service from that singleton, so the
        // pipe handler and the host share one LatchWorker.
        builder.Services.AddSingleton<LatchWorker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LatchWorker>());

        // Every logger provider registered so far is wrapped in a
        // ResilientLoggerProvider. The provider instance already in the
        // container is reused as the inner provider, so the file stream is not
        // replaced.
        for (int i = 0; i < builder.Services.Count; i++)
        {
	        // The descriptor is captured per iteration, so each wrapper's factory builds its own
	        // inner provider and never resolves the descriptor it replaces.
	        ServiceDescriptor existing = builder.Services[i];
	        if (existing.ServiceType != typeof(ILoggerProvider)) continue;
	        // Replacing in place keeps the count unchanged, so the loop visits each original
	        // descriptor once and never re-wraps the wrapper it just wrote.
	        builder.Services[i] = ServiceDescriptor.Describe(
	            typeof(ILoggerProvider),
	            sp => new ResilientLoggerProvider(
	                existing.ImplementationInstance as ILoggerProvider ??
	                (existing.ImplementationFactory != null
	                    ? (ILoggerProvider)existing.ImplementationFactory(sp)
	                    : (ILoggerProvider)ActivatorUtilities.CreateInstance(sp, existing.ImplementationType!))),
	            existing.Lifetime);
        }

        IHost host = builder.Build();
        await host.RunAsync();
    }
}
