// STAND-INS for the Windows host facilities the service needs and that exist only on Windows:
// the kernel file-event feed (ETW), the machine's desktop sessions (WTS) and starting the tray in
// a user's session. Program.cs registers them off Windows. Everything they report comes from
// files a person writes:
//   LATCH_EVENT_FEED  a JSON-lines file, tailed: each appended line is one file event, e.g.
//                     {"kind":"Write","path":"/srv/sync/Team/plan.txt","process":"notepad.exe","pid":4242,"user":"ann"}
//                     (optional: "target" for a rename, "time", "session", default 1)
//   LATCH_SESSIONS    the signed-in users, one name per line
//   LATCH_AGENT_COMMAND  the shell command that starts a tray; it is run as the user it is for
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Latch.Core.Capture;
using Latch.Core.Sessions;

namespace Latch.Service.StandIns;

/// <summary>File events appended to a JSON-lines file, emitted as the kernel feed would emit them.</summary>
public sealed class FileEventFeed(string path, ILogger<FileEventFeed>? log = null) : IFileEventSource
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private long _seen, _emitted, _unresolved, _lost;

    public CaptureStatistics Statistics => new(
        Interlocked.Read(ref _seen), Interlocked.Read(ref _emitted), Interlocked.Read(ref _unresolved),
        Interlocked.Read(ref _lost), 0);

    public async IAsyncEnumerable<FileEvent> ReadAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Tailed: only what is appended from now on, as the kernel reports only what happens now.
        stream.Seek(0, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        log?.LogInformation("File events are read from {Path} (stand-in for the kernel feed)", path);

        var pending = new StringBuilder();
        while (true)
        {
            var text = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
            if (text.Length == 0)
            {
                await Task.Delay(Poll, ct).ConfigureAwait(false);
                continue;
            }

            pending.Append(text);
            var lines = pending.ToString().Split('\n');
            // The last piece has no newline yet: it is kept until the rest of the line arrives.
            pending.Clear().Append(lines[^1]);
            foreach (var line in lines[..^1].Where(l => l.Trim().Length > 0))
            {
                if (Parse(line) is { } e)
                {
                    Interlocked.Increment(ref _emitted);
                    yield return e;
                }
            }
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private FileEvent? Parse(string line)
    {
        Interlocked.Increment(ref _seen);
        try
        {
            var entry = JsonSerializer.Deserialize<Entry>(line, Json) ?? throw new JsonException("null");
            if (string.IsNullOrWhiteSpace(entry.Path))
                Interlocked.Increment(ref _unresolved);
            return new FileEvent(entry.Kind, entry.Time ?? DateTimeOffset.UtcNow, entry.Path!, entry.Path, entry.Target,
                entry.Pid, entry.Process, entry.Session ?? 1, entry.User,
                string.IsNullOrWhiteSpace(entry.Path) ? PathSource.None : PathSource.Payload);
        }
        catch (JsonException ex)
        {
            Interlocked.Increment(ref _lost);
            log?.LogWarning("Event feed line not understood ({Reason}): {Line}", ex.Message, line);
            return null;
        }
    }

    private sealed record Entry(FileEventKind Kind, string? Path, string? Target, string? Process, int Pid,
        string? User, DateTimeOffset? Time, int? Session);
}

/// <summary>The signed-in users, one name per line of a file; none when there is no file.</summary>
public sealed class SignedInUsersFile(string path) : IInteractiveSessionProvider
{
    public IReadOnlyList<string> LoggedOnUserSids() =>
        File.Exists(path)
            ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList()
            : [];
}

/// <summary>
/// Starts a tray for a user by running a configured command as that user, and finds a running
/// tray by its process: <c>Latch.Tray.exe</c> on a command line, owned by that user.
/// </summary>
public sealed class CommandAgentLauncher(string? command, ILogger<CommandAgentLauncher>? log = null) : IAgentLauncher
{
    private const string TrayImage = "Latch.Tray.exe";

    public bool TryStart(string userSid, out string detail)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            detail = "no command to start a tray with (LATCH_AGENT_COMMAND is not set)";
            return false;
        }

        var start = string.Equals(userSid, Environment.UserName, StringComparison.Ordinal)
            ? new ProcessStartInfo("/bin/sh", ["-c", command])
            : new ProcessStartInfo("runuser", ["-u", userSid, "--", "/bin/sh", "-c", command]);
        try
        {
            using var process = Process.Start(start)!;
            detail = $"ran '{command}' for {userSid} as process {process.Id}";
            log?.LogDebug("{Detail}", detail);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            detail = $"could not run '{command}' for {userSid}: {ex.Message}";
            return false;
        }
    }

    public bool IsRunningFor(string userSid)
    {
        var users = File.Exists("/etc/passwd")
            ? File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).Where(f => f.Length > 2)
                .GroupBy(f => f[2]).ToDictionary(g => g.Key, g => g.First()[0])
            : [];
        foreach (var dir in Directory.Exists("/proc") ? Directory.EnumerateDirectories("/proc") : [])
        {
            try
            {
                if (!File.ReadAllText(System.IO.Path.Combine(dir, "cmdline")).Contains(TrayImage, StringComparison.Ordinal))
                    continue;
                var uid = File.ReadLines(System.IO.Path.Combine(dir, "status")).First(l => l.StartsWith("Uid:", StringComparison.Ordinal))
                    .Split('\t', StringSplitOptions.RemoveEmptyEntries)[1];
                if (users.TryGetValue(uid, out var owner) && owner == userSid)
                    return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The process ended while it was read.
            }
        }
        return false;
    }
}
