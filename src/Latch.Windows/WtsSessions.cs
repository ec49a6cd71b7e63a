/*
 * Finds the users signed in to this machine's desktop sessions and starts the tray program in one
 * of those sessions as that user. Both public classes rest on Wts.UserSessions, which enumerates
 * terminal sessions, keeps the active or disconnected ones other than session 0, and reads each
 * session's user token for its SID. The launcher picks the first session for the requested SID and
 * hands it to Wts.StartAsUser. StartAsUser builds that user's environment and creates the process
 * on the interactive desktop.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Latch.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace Latch.Windows;

/// <summary>
/// The users signed in to this machine's desktops, from WTS session enumeration: it needs no
/// window station, so it works from session 0 for every user, standard users included.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WtsInteractiveSessions : IInteractiveSessionProvider
{
    /// <summary>
    /// A user with several sessions, such as one active and one disconnected, is listed once; SIDs
    /// are compared case-insensitively.
    /// </summary>
    public IReadOnlyList<string> LoggedOnUserSids() =>
        Wts.UserSessions().Select(s => s.UserSid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

/// <summary>
/// Starts the tray in a signed-in user's own desktop session, as that user, and tells whether one
/// is running there already.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WtsAgentLauncher(ILogger<WtsAgentLauncher> logger) : IAgentLauncher
{
    private const string TrayName = "Latch.Tray";

    /// <summary>
    /// The tray executable is expected in the same folder as this program's base directory.
    /// </summary>
    private static string TrayPath => Path.Combine(AppContext.BaseDirectory, TrayName + ".exe");

    public bool TryStart(string userSid, out string detail)
    {
        // When no session matches, FirstOrDefault returns the default tuple (0, null), so the next
        // check tests UserSid rather than the tuple itself.
        var session = Wts.UserSessions().FirstOrDefault(s =>
            string.Equals(s.UserSid, userSid, StringComparison.OrdinalIgnoreCase));
        if (session.UserSid is null)
        {
            detail = "the user has no desktop session";
            return false;
        }

        if (!File.Exists(TrayPath))
        {
            detail = $"{TrayPath} is missing";
            return false;
        }

        try
        {
            // Any failing native step inside StartAsUser raises a Win32Exception, which is turned
            // into a false result with the message as detail.
            var pid = Wts.StartAsUser(session.SessionId, TrayPath);
            detail = $"started {TrayPath} as process {pid} in session {session.SessionId}";
            logger.LogDebug("{Detail}", detail);
            return true;
        }
        catch (Win32Exception ex)
        {
            detail = $"could not start {TrayPath} in session {session.SessionId}: {ex.Message}";
            return false;
        }
    }

    public bool IsRunningFor(string userSid)
    {
        // A tray in any of the user's sessions counts, including a disconnected one.
        var sessions = Wts.UserSessions()
            .Where(s => string.Equals(s.UserSid, userSid, StringComparison.OrdinalIgnoreCase))
            .Select(s => s.SessionId)
            .ToHashSet();
        foreach (var process in Process.GetProcessesByName(TrayName))
        {
            // Each Process object is disposed whether or not it matches, including when the method
            // returns from inside the block.
            using (process)
            {
                if (sessions.Contains(process.SessionId))
                    return true;
            }
        }
        return false;
    }
}

/// <summary>The Terminal Services calls both classes above rest on.</summary>
[SupportedOSPlatform("windows")]
internal static class Wts
{
    private const int WTSActive = 0;
    private const int WTSDisconnected = 4;
    /// <summary>
    /// CreateEnvironmentBlock produces a Unicode block, and this flag tells CreateProcessAsUser to
    /// read it that way.
    /// </summary>
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    /// <summary>
    /// The first layout version's fields; the station name pointer is read along with the rest but
    /// never used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version, out nint sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out nint token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint token, string? application, string? commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags,
        nint environment, string? currentDirectory, ref STARTUPINFO startup, out PROCESS_INFORMATION process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Every session with a signed-in user, active or disconnected, and that user's SID.</summary>
    public static IEnumerable<(int SessionId, string UserSid)> UserSessions()
    {
        // Server handle 0 means the local machine, and version 1 is the only structure layout the
        // loop reads.
        if (!WTSEnumerateSessions(0, 0, 1, out var buffer, out var count))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        var found = new List<(int, string)>();
        try
        {
            // The entries form one contiguous array, so entry i is at buffer + i * size.
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(buffer + i * size);
                // Session 0 hosts services, never a user's desktop.
                if (info.SessionId == 0 || info.State is not (WTSActive or WTSDisconnected))
                    continue;
                // A session whose user token cannot be obtained is skipped without an error.
                if (!WTSQueryUserToken(info.SessionId, out var token))
                    continue;
                try
                {
                    using var identity = new WindowsIdentity(token);
                    if (identity.User?.Value is { } sid)
                        found.Add((info.SessionId, sid));
                }
                finally
                {
                    // The token is closed in the finally block even when building the identity
                    // throws.
                    CloseHandle(token);
                }
            }
        }
        finally
        {
            // The results are collected into a list before the buffer is freed, so nothing
            // returned refers into freed memory.
            WTSFreeMemory(buffer);
        }
        return found;
    }

    /// <summary>Starts <paramref name="path"/> on the session's interactive desktop, as its user.</summary>
    public static int StartAsUser(int sessionId, string path)
    {
        if (!WTSQueryUserToken(sessionId, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var environment = nint.Zero;
        try
        {
            // With inherit false, the block comes from the user's own profile rather than this
            // service's environment.
            if (!CreateEnvironmentBlock(out environment, token, false))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // cb must hold the structure's size. The desktop name places the tray's windows on the
            // interactive desktop of that session.
            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // The path is quoted in the command line so that a path with spaces is read as one
            // argument; the working directory is the executable's folder.
            if (!CreateProcessAsUser(token, path, $"\"{path}\"", 0, 0, false, CREATE_UNICODE_ENVIRONMENT,
                    environment, Path.GetDirectoryName(path), ref startup, out var process))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Only the process id is needed, so both returned handles are closed at once; the new
            // process keeps running.
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return process.dwProcessId;
        }
        finally
        {
            // The environment block is destroyed only if it was created, while the token is always
            // closed.
            if (environment != nint.Zero)
                DestroyEnvironmentBlock(environment);
            CloseHandle(token);
        }
    }
}
