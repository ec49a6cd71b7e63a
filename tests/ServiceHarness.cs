/*
 * Runs the Latch service in-process over a temporary folder and connects a tray client over the
 * pipe, so end-to-end cases can feed file events and read back status and logs. The constructor
 * sends registry reads to a JSON file through an environment variable, and DisposeAsync restores
 * it. StartAsync must run before Sessions, Locks or the pipe are used, and ConnectTrayAsync must
 * come after StartAsync. Callers wait for the service's asynchronous work through Until, which
 * reports recent log lines on timeout.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Latch.Core.Configuration;
using Latch.Core.Diagnostics;
using Latch.Core.Discovery;
using Latch.Core.Licensing;
using Latch.Core.Persistence;
using Latch.Core.Platforms;
using Latch.Core.Sessions;
using Latch.Ipc;
using Latch.Service;
using Latch.Service.StandIns;
using Latch.Tray;
using Latch.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Latch.Tests;

/// <summary>
/// The service joined as Program joins it, over a temporary data folder, with the host seams fed
/// from files (the registry, the event feed, the signed-in users) and a tray on the real pipe whose
/// platform work goes through <see cref="PlatformAgent"/> to a <see cref="FakePlatform"/>.
/// </summary>
internal sealed class ServiceHarness : IAsyncDisposable
{
    public static readonly string User = Environment.UserName;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Captured at construction, before the variable is overwritten, so DisposeAsync can put back
    /// whatever the process had, including null.
    /// </summary>
    private readonly string? _oldRegistry = Environment.GetEnvironmentVariable(Registry.PathVariable);
    private LatchPipeClient? _client;

    public ServiceHarness()
    {
        // Registry reads now go to RegistryPath for the whole process, not only for this harness.
        Environment.SetEnvironmentVariable(Registry.PathVariable, RegistryPath);
        Directory.CreateDirectory(Root);
        // notepad is allowlisted and OneDrive always excluded, so writes from notepad.exe lock and
        // writes by OneDrive.exe itself are ignored.
        Options.EditorAllowlist.Add("notepad");
        Options.AlwaysExcludedProcesses.Add("OneDrive");
        SetRegistry(roots: [Root]);
    }

    /// <summary>
    /// Initialised before the constructor body runs, so Root and RegistryPath can be used there.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("latch-").FullName;
    public string Root => Path.Combine(Dir, "sync", "Team");
    public string RegistryPath => Path.Combine(Dir, "registry.json");
    public string FeedPath => Path.Combine(Dir, "events.jsonl");
    public string SessionsPath => Path.Combine(Dir, "sessions.txt");
    public string Database => Path.Combine(Dir, "latch.db");
    public LatchOptions Options { get; } = new();
    public IReleaseManifestSource? Manifests { get; set; }
    public ConcurrentQueue<string> Log { get; } = new();
    public ConcurrentQueue<ServiceMessage> Received { get; } = new();
    public FakePlatform Platform { get; } = new();
    public PlatformAgent Agent { get; } = new();
    public SessionManager Sessions { get; private set; } = null!;
    public SqliteLockStore Locks { get; private set; } = null!;

    /// <summary>
    /// Writes one sync-root entry per root, named OneDrive!&lt;user&gt;!Business&lt;i&gt; and
    /// mapping the current user to that root, plus the policy JSON under Policies\Latch. An empty
    /// array leaves SyncRootManager empty. The whole file is rewritten on each call, so later calls
    /// replace earlier roots and policy.
    /// </summary>
    public void SetRegistry(string[] roots, string policy = "{}")
    {
        var manager = new JsonObject();
        for (var i = 0; i < roots.Length; i++)
            manager[$"OneDrive!{User}!Business{i}"] = new JsonObject { ["UserSyncRoots"] = new JsonObject { [User] = roots[i] } };
        var software = new JsonObject
        {
            ["Microsoft"] = new JsonObject { ["Windows"] = new JsonObject { ["CurrentVersion"] = new JsonObject
                { ["Explorer"] = new JsonObject { ["SyncRootManager"] = manager } } } },
            ["Policies"] = new JsonObject { ["Latch"] = JsonNode.Parse(policy) },
        };
        File.WriteAllText(RegistryPath, new JsonObject { ["HKEY_LOCAL_MACHINE"] = new JsonObject { ["SOFTWARE"] = software } }.ToJsonString());
    }

    public async Task StartAsync()
    {
        var loggers = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Debug).AddProvider(new Capture(Log)));
        var policy = new PolicyWatcher(Options, new RegistryPolicySource(), loggers.CreateLogger("Latch.Policy"));
        // Policy is applied before anything reads Options, so the initial registry policy is in
        // force from the first event.
        policy.Refresh(initial: true);
        Locks = new SqliteLockStore(Database);
        await Locks.InitialiseAsync();
        var history = new SqliteProtectionHistory(Database);
        await history.InitialiseAsync();

        // The pipe's handler refers to the worker before it exists; the worker is assigned below,
        // before StartAsync starts the service.
        LatchWorker? worker = null;
        var pipe = new LatchPipeServer((sid, command, ct) => worker!.HandleCommandAsync(sid, command, ct),
            loggers.CreateLogger<LatchPipeServer>());
        var agents = new AgentRegistry();
        // Sessions route platform calls to tray agents through the pipe, and share the lock store,
        // the history and the agent registry's licence-problem lookup with the worker.
        Sessions = new SessionManager(Options, new AgentPlatformRouter(pipe, agents, loggers), new PipeNotifier(pipe),
            TimeProvider.System, loggers.CreateLogger<SessionManager>(), null, Locks, null, history, agents.LicenceProblem);
        worker = new LatchWorker(Options, new FileEventFeed(FeedPath), new SyncRootManagerProvider(Options), Sessions, pipe,
            agents, new SignedInUsersFile(SessionsPath), new WatchedRootSnapshot(), Locks, history,
            loggers.CreateLogger<LatchWorker>(), new CommandAgentLauncher(null), policy, Manifests);
        await worker.StartAsync(_stop.Token);
    }

    /// <summary>Connects a tray, which announces itself as the tray does on every connect.</summary>
    public async Task ConnectTrayAsync(bool signedIn = true, LicenceDecision? licence = null)
    {
        if (signedIn)
            Agent.Attach(Platform, User + "@contoso.com");
        Agent.SetLicence(() => licence ?? new LicenceDecision(true, LicenceVerdict.Licensed, "Licensed (paid)."));
        // Platform requests are answered on their own task, so a slow platform call does not hold
        // up the receive callback; every other message is queued for assertions.
        _client = new LatchPipeClient(async message =>
        {
            if (message is PlatformRequest request)
                _ = Task.Run(async () => await _client!.SendAsync(await Agent.ExecuteAsync(request, _stop.Token)));
            else
                Received.Enqueue(message);
            await Task.CompletedTask;
        });
        // On every connection the agent's readiness is sent first, and the service logs this as
        // the canAct report awaited below.
        _client.ConnectionChanged += up =>
        {
            if (up)
                _ = _client.SendAsync(Agent.Describe());
        };
        _ = _client.RunAsync(_stop.Token);
        await Until(() => _client.IsConnected && Log.Any(l => l.Contains("reports canAct")));
    }

    public Task SendAsync(TrayCommand command) => _client!.SendAsync(command);

    /// <summary>
    /// Appends one JSON line per event with a fixed pid of 4242; the user defaults to the current
    /// account.
    /// </summary>
    public void Feed(string kind, string path, string process = "notepad.exe", string? user = null) =>
        File.AppendAllText(FeedPath,
            $$"""{"kind":"{{kind}}","path":"{{path}}","process":"{{process}}","pid":4242,"user":"{{user ?? User}}"}""" + "\n");

    /// <summary>
    /// The newest status snapshot received, or null before any arrives.
    /// </summary>
    public StatusSnapshot? Latest => Received.OfType<StatusSnapshot>().LastOrDefault();

    /// <summary>
    /// Polls every 50 ms. Null and false both mean not yet, and any other value is returned, so a
    /// bool condition yields true and a query yields the item it found. At the deadline (10 s by
    /// default) the last 15 log lines go into the TimeoutException.
    /// </summary>
    public async Task<T> Until<T>(Func<T?> found, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (found() is { } value && !Equals(value, false))
                return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("the service did not get there: " + string.Join("\n", Log.TakeLast(15)));
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        if (_client is not null)
            await _client.DisposeAsync();
        // Gives the cancelled service loops time to wind down before SQLite pools are cleared, so
        // pooled connections do not keep the database file open.
        await Task.Delay(300);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(Registry.PathVariable, _oldRegistry);
    }

    /// <summary>
    /// One object is both provider and logger. It records every level as "Level: message" in the
    /// shared queue and does not track scopes.
    /// </summary>
    private sealed class Capture(ConcurrentQueue<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? error, Func<TState, Exception?, string> format) =>
            lines.Enqueue($"{level}: {format(state, error)}");
        public void Dispose() { }
    }
}
