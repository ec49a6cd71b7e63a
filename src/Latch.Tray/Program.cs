using Latch.Core.Diagnostics;
using Latch.Core.Licensing;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Latch.Tray;

internal static class Program
{
    // A second tray would race the first for credential prompts on the same
    // token cache.
    private const string SingleInstanceMutex = @"Local\Latch.Tray";

    [STAThread]
    private static void Main()
    {
        // Local\ scopes the mutex to the session, so other users' sessions each run their own
        // tray.
        using var guard = new Mutex(initiallyOwned: true, SingleInstanceMutex, out var created);
        if (!created || !ClaimedOffWindows())
        {
            return;
        }

        using ILoggerFactory loggerFactory = LoggerFactory.Create(b => b
            .SetMinimumLevel(LogLevel.Debug)
            .AddProvider(new FileLoggerProvider()));
        var log = loggerFactory.CreateLogger("Latch.Tray");

        log.LogInformation("Tray starting as {User} (elevated={Elevated})",
            Environment.UserName, IsElevated());

        ApplicationConfiguration.Initialize();

        // Exceptions on the UI thread are logged, then the tray exits.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            log.LogCritical(e.Exception, "Tray failed");
            // Trace as well, in case the file logger itself is what failed.
            Trace.TraceError("Tray failed: {0}", e.Exception);
            Application.Exit();
        };

        // Load fills PrecedenceExplanation and LastLoadFailure, so both are read only after it.
        var options = AgentOptions.Load();
        log.LogInformation("Agent config: {Precedence}", AgentOptions.PrecedenceExplanation);
        var loadFailure = AgentOptions.LastLoadFailure;
        if (loadFailure is not null)
        {
            log.LogWarning("A configuration source could not be read: {Failure}", loadFailure);
        }

        var agent = new PlatformAgent(loggerFactory.CreateLogger<PlatformAgent>());
        var signIn = new SpoSignIn(options, agent, loggerFactory);
        // Recovery is set after construction because the sign-in needs the agent and the agent
        // needs its recovery.
        agent.SetRecovery(signIn.RecoverAsync);

        // Disposed once the loop ends, before the process exits: left to the finalizers, the
        // tray icon is torn down after the message loop that owns it is gone.
        using var tray = new TrayApplication(agent, signIn, loggerFactory);
        Application.Run(tray);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int flock(int fd, int operation);

    /// <summary>
    /// Under Mono off Windows a named mutex is private to its process, so the same claim is made
    /// with an exclusive lock on a per-user file, which the kernel holds until this process ends.
    /// </summary>
    private static bool ClaimedOffWindows()
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix)
        {
            return true;
        }

        // O_RDWR | O_CREAT, mode 0600; LOCK_EX | LOCK_NB. The descriptor is left open on purpose.
        var fd = open(Path.Combine(Path.GetTempPath(), $"Latch.Tray-{Environment.UserName}.lock"), 0x42, 0x180);
        return fd >= 0 && flock(fd, 6) == 0;
    }

    /// <summary>
    /// Elevation is only logged; any failure to read it reports false rather than stopping startup.
    /// </summary>
    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
