using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Latch.Core.Capture;
using Microsoft.Win32.SafeHandles;

namespace Latch.Windows;

/// <summary>
/// The process behind an event's id: its name, desktop session and user, looked up once and
/// trusted while a pin holds the process object open.
/// </summary>
/// <remarks>
/// The lookup is checked against the event's time: a process that started well after the event
/// is not the one that wrote it (the id was recycled), and its identity is withheld rather than
/// lent to an edit it did not make.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class ProcessInfoCache : IDisposable
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint SYNCHRONIZE = 0x00100000;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint WAIT_OBJECT_0 = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(int processId, out int sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    private readonly PinnedIdentityCache<ProcessInfo> _cache;
    private long _recycled;
    private long _startedAfter;
    private long _startedAfterWithinTolerance;
    private long _worstStartedAfterMs;

    public ProcessInfoCache(TimeProvider? clock = null) => _cache = new PinnedIdentityCache<ProcessInfo>(Resolve, clock);

    /// <summary>Lookups that answered with a process started more than the tolerance after the event.</summary>
    public long RecycledProcessIds => Interlocked.Read(ref _recycled);

    /// <summary>Lookups whose process started after the event by any amount.</summary>
    public long StartedAfterEvent => Interlocked.Read(ref _startedAfter);

    /// <summary>Lookups whose process started after the event, but within the tolerance.</summary>
    public long StartedAfterWithinTolerance => Interlocked.Read(ref _startedAfterWithinTolerance);

    /// <summary>The largest start-after-event gap seen, in milliseconds.</summary>
    public long WorstStartedAfterMs => Interlocked.Read(ref _worstStartedAfterMs);

    /// <summary>Processes currently held open by a pin.</summary>
    public int Pinned => _cache.Pinned;

    /// <summary>Lookups that could not pin their process.</summary>
    public long UnpinnedResolutions => _cache.UnpinnedResolutions;

    /// <summary>
    /// The process that <paramref name="processId"/> named at <paramref name="eventTime"/>. A
    /// recycled id answers with no user and session 0, so detection ignores the event.
    /// </summary>
    public ProcessInfo Get(int processId, DateTimeOffset eventTime)
    {
        var info = _cache.Get(processId);

        if (ProcessAttribution.StartedAfterEventBy(info.StartTime, eventTime) is { } gap)
        {
            Interlocked.Increment(ref _startedAfter);
            if (gap <= ProcessAttribution.StartTimeTolerance)
                Interlocked.Increment(ref _startedAfterWithinTolerance);

            var ms = (long)gap.TotalMilliseconds;
            long worst;
            while (ms > (worst = Interlocked.Read(ref _worstStartedAfterMs))
                   && Interlocked.CompareExchange(ref _worstStartedAfterMs, ms, worst) != worst)
            {
            }
        }

        if (ProcessAttribution.IsRecycledProcessId(info.StartTime, eventTime))
        {
            Interlocked.Increment(ref _recycled);
            return info with { SessionId = 0, UserSid = null, Resolved = false };
        }

        return info;
    }

    private static PinnedIdentity<ProcessInfo> Resolve(int processId)
    {
        var name = string.Empty;
        DateTimeOffset? started = null;
        try
        {
            using var process = Process.GetProcessById(processId);
            name = process.ProcessName;
            started = process.StartTime;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Gone already, or a protected process whose start time this account may not read.
        }

        var sessionId = ProcessIdToSessionId(processId, out var session) ? session : 0;

        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE, false, processId);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return new PinnedIdentity<ProcessInfo>(new ProcessInfo(name, sessionId, null, false, started), null!);
        }

        var sid = UserSidOf(handle);
        return new PinnedIdentity<ProcessInfo>(
            new ProcessInfo(name, sessionId, sid, sid is not null, started), new ProcessPin(handle));
    }

    private static string? UserSidOf(SafeProcessHandle process)
    {
        if (!OpenProcessToken(process, TOKEN_QUERY, out var token))
            return null;
        using (token)
        {
            try
            {
                using var identity = new WindowsIdentity(token.DangerousGetHandle());
                return identity.User?.Value;
            }
            catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return null;
            }
        }
    }

    public void Dispose() => _cache.Dispose();

    /// <summary>Holds the process object, so Windows cannot recycle its id while the entry is trusted.</summary>
    private sealed class ProcessPin(SafeProcessHandle handle) : IIdentityPin
    {
        public bool HasEnded => handle.IsClosed || WaitForSingleObject(handle, 0) == WAIT_OBJECT_0;

        public void Dispose() => handle.Dispose();
    }
}
