using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Latch.Core.Capture;
using Latch.Core.Discovery;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Latch.Windows;

/// <summary>Kernel file I/O events, resolved to whole DOS paths and emitted on a bounded channel.</summary>
/// <remarks>
/// Two kinds of resolution, and they fail in different ways.
/// <para>Device paths (<c>\Device\HarddiskVolume3\…</c>) → DOS paths by replaying
/// <c>QueryDosDeviceW</c>. Cheap, stateless, no I/O. Refreshed on a miss, at most every ten seconds.</para>
/// <para><b>FileObject pointers → paths.</b> Events that arrive without a <c>FileName</c> still
/// carry the <c>FileObject</c> pointer, which is stable for the life of the handle. The
/// <see cref="FileObjectTracker"/> remembers every filename it has seen go past, keyed by that
/// pointer, and answers later for events that arrive without one.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class EtwFileEventSource(
    NtPathResolver paths,
    ProcessInfoCache processes,
    string sessionName = "LatchCapture",
    ulong keywords = EtwFileEventSource.DefaultKeywords,
    ILogger<EtwFileEventSource>? log = null,
    WatchedRootSnapshot? watchedRoots = null) : IFileEventSource, IAsyncDisposable
{
    private static readonly Guid KernelFileProvider = new("edd08927-9cc4-4e65-b970-c2560fb5c289");

    // Diagnostics switch, read once. Set LATCH_TRACE_PATH to a substring of the path whose event
    // stream should be logged at Information.
    // Answers "does the kernel deliver these events, under what names, and do the paths resolve".
    private static readonly string? TracePath = Environment.GetEnvironmentVariable("LATCH_TRACE_PATH");
    private static readonly string? TraceProcess = Environment.GetEnvironmentVariable("LATCH_TRACE_PROCESS");
    private static readonly string[] TraceKinds =
        (Environment.GetEnvironmentVariable("LATCH_TRACE_KINDS") ?? "Write,RenamePath")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private const ulong KwFilename = 0x0000010;
    private const ulong KwFileIo = 0x0000020;
    private const ulong KwCreate = 0x0000080;
    private const ulong KwWrite = 0x0000200;
    private const ulong KwDeletePath = 0x0000400;
    private const ulong KwRenameSetLinkPath = 0x0000800;
    private const ulong KwCreateNewFile = 0x0001000;

    public const ulong DefaultKeywords =
        KwFilename | KwFileIo | KwCreate | KwWrite |
        KwDeletePath | KwRenameSetLinkPath | KwCreateNewFile;

    /// <summary>
    /// When the consumer falls behind, the oldest queued events are discarded to make room. With
    /// DropOldest, TryWrite still succeeds, so overflow never reaches the dropped counter; that
    /// counter only grows once the writer has been completed.
    /// </summary>
    private readonly Channel<FileEvent> _channel = Channel.CreateBounded<FileEvent>(new BoundedChannelOptions(50_000)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
    });

    // Trace-id -> path for the file under diagnosis, so events that carry neither a name nor a
    // path can be traced too. Bounded at 8192 entries.
    private readonly ConcurrentDictionary<ulong, string> _tracedObjects = new();
    private readonly ulong _keywords = keywords;
    private readonly NtPathResolver _paths = paths;
    private readonly ProcessInfoCache _processes = processes;
    /// <summary>
    /// The tracker is capped at 250,000 FileObject entries. When watched roots are supplied, their
    /// predicate decides which paths are worth remembering.
    /// </summary>
    private readonly FileObjectTracker _files = new(250_000,
        watchedRoots is null ? null : new Func<string, bool>(watchedRoots.IsInteresting));
    private readonly ILogger<EtwFileEventSource> _log = log ?? NullLogger<EtwFileEventSource>.Instance;
    private TraceEventSession? _session;
    private Task? _pump;
    private volatile bool _disposed;

    private long _seen, _latestTicks, _outOfOrder, _worstOutOfOrderMs, _emitted, _unresolved, _dropped;

    public CaptureStatistics Statistics => new(
        EventsSeen: Interlocked.Read(ref _seen),
        EventsEmitted: Interlocked.Read(ref _emitted),
        PathsUnresolved: Interlocked.Read(ref _unresolved),
        EventsLost: Interlocked.Read(ref _dropped) + (_session?.EventsLost ?? 0),
        FileObjectsTracked: _files.Count,
        FileObjectEvictions: _files.Evictions,
        FileObjectsSkipped: _files.Skipped,
        RecycledProcessIds: _processes.RecycledProcessIds,
        CrossUserObjectLookups: _files.CrossUserLookups,
        StartedAfterEvent: _processes.StartedAfterEvent,
        StartedAfterWithinTolerance: _processes.StartedAfterWithinTolerance,
        WorstStartedAfterMs: _processes.WorstStartedAfterMs,
        ProcessIdsPinned: _processes.Pinned,
        UnpinnedProcessLookups: _processes.UnpinnedResolutions,
        EventsOutOfOrder: Interlocked.Read(ref _outOfOrder),
        WorstOutOfOrderMs: Interlocked.Read(ref _worstOutOfOrderMs),
        UnnamedCreates: _files.UnnamedCreates,
        LateCreates: _files.LateCreates,
        LookupsBeforeCreate: _files.LookupsBeforeCreate,
        ServiceIdentityLookups: _files.ServiceLookups);

    public IAsyncEnumerable<FileEvent> ReadAsync(CancellationToken ct)
    {
        Start();
        return _channel.Reader.ReadAllAsync(ct);
    }

    private void Start()
    {
        if (_session is not null)
        {
            return;
        }

        if (TraceEventSession.IsElevated() != true)
        {
            throw new InvalidOperationException("ETW kernel providers require an elevated process.");
        }

        StartSession();
        // Must be a dedicated long-running thread: Source.Process blocks it for the session's lifetime.
        _pump = Task.Factory.StartNew(RunCaptureLoop, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void StartSession()
    {
        _session = new TraceEventSession(sessionName)
        {
            StopOnDispose = true,
        };

        _session.Source.Dynamic.All += OnEvent;
        // The handler must be attached before the provider is enabled, so the first events after
        // enabling are not missed.
        _session.EnableProvider(KernelFileProvider, TraceEventLevel.Verbose, _keywords);
    }

    // Rebuilds the session after a crash so one bad parse cannot silence capture until restart.
    // Source.Process is a synchronous loop with no stop-on-exception option, so the only way back
    // is to stop the real-time session and build a new one. Gives up after ten rebuilds.
    private void RunCaptureLoop()
    {
        var rapidRestarts = 0;

        while (!_disposed)
        {
            try
            {
                // This call blocks until the session stops or a payload throws. A normal return
                // while the source is not disposed also counts toward the rebuild limit.
                _session!.Source.Process();
            }
            catch (Exception ex) when (!_disposed)
            {
                _log.LogError(ex, "ETW processing loop threw; rebuilding the capture session");
            }

            if (_disposed)
            {
                break;
            }

            // The counter is never reset, so ten rebuilds over the whole life of the source end
            // capture, even when they are far apart in time.
            if (++rapidRestarts > 10)
            {
                // Give up loudly rather than spin a core forever.
                _log.LogCritical("ETW capture stopped {Count} times and could not be held; Latch is no longer detecting edits", rapidRestarts);
                break;
            }

            _log.LogWarning("ETW capture stopped unexpectedly (rebuild {Count} of {Max}); recreating the session",
                rapidRestarts, 10);
            try
            {
                // The old session is disposed before a new one with the same name is created. The
                // named real-time session it owns is stopped first, so starting the replacement
                // does not collide with it.
                _session?.Dispose();
                _session = null;
                // Brief pause so a crash loop cannot become a hot loop.
                Thread.Sleep(TimeSpan.FromSeconds(2));
                // Disposed during the pause: a session started now would never be stopped.
                if (_disposed)
                {
                    break;
                }
                StartSession();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Could not recreate the ETW capture session");
                Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }

        // Completing the writer ends every ReadAsync enumeration, so consumers see the end of the
        // stream instead of waiting forever.
        _channel.Writer.TryComplete();
    }

    private void OnEvent(TraceEvent data)
    {
        if (data.ProviderGuid != KernelFileProvider)
        {
            return;
        }

        Interlocked.Increment(ref _seen);

        // Count events that arrive earlier than the latest timestamp already seen, and the worst skew.
        var ticks = data.TimeStamp.Ticks;
        // Only the pump thread calls this handler, so the plain reads and writes of the
        // latest-tick and worst-skew fields do not race; the counters use Interlocked because
        // Statistics reads them from other threads.
        if (ticks < _latestTicks)
        {
            Interlocked.Increment(ref _outOfOrder);
            // Ticks are 100 ns units, so a skew of 25,000 ticks reports as 2 ms; the integer
            // division truncates any part below one millisecond.
            var skewMs = (_latestTicks - ticks) / TimeSpan.TicksPerMillisecond;
            if (skewMs > _worstOutOfOrderMs)
            {
                _worstOutOfOrderMs = skewMs;
            }
        }
        else
        {
            _latestTicks = ticks;
        }

        var kind = MapKind(data.EventName);

        // Trace of every kernel event touching the target object, so an edit that produced none
        // is distinguishable from one that produced an unmapped event, and from one that produced
        // an event we mapped but failed to resolve the path of.
        var traceThis = false;
        string? tracedName = null;
        if (TracePath is not null)
        {
            var traceObj = TryGetPointer(data, "FileObject");
            var nameOnEvent = TryGetString(data, "FileName");
            var rawOnEvent = TryGetString(data, "FilePath");

            if ((nameOnEvent?.Contains(TracePath, StringComparison.OrdinalIgnoreCase) == true)
                || (rawOnEvent?.Contains(TracePath, StringComparison.OrdinalIgnoreCase) == true))
            {
                traceThis = true;
                tracedName = nameOnEvent ?? rawOnEvent;
                // The cap keeps a broad trace substring from growing this map without limit.
                // Objects matched after the cap are traced only on events that carry the name
                // themselves.
                if (traceObj != 0 && _tracedObjects.Count < 8192)
                {
                    _tracedObjects[traceObj] = tracedName ?? "<unnamed>";
                }
            }
            else if (traceObj != 0 && _tracedObjects.TryGetValue(traceObj, out var name))
            {
                traceThis = true;
                tracedName = name;
            }

            if (traceThis && kind is null && TraceProcess is null)
            {
                _log.LogInformation("TRACE {Event} (kind <unmapped>) obj {Obj:X} pid {Pid} for '{Name}'",
                    data.EventName, traceObj, data.ProcessID, tracedName ?? "<none>");
            }
        }

        if (kind is null)
        {
            return;
        }

        var fileObject = TryGetPointer(data, "FileObject");
        var ntPath = TryGetString(data, "FileName");
        string? dosPath;
        var source = PathSource.None;
        // The process is looked up with the event timestamp, so a reused process id can be told
        // apart from the original process.
        var process = _processes.Get(data.ProcessID, data.TimeStamp);

        if (!string.IsNullOrEmpty(ntPath))
        {
            dosPath = _paths.ToDosPath(ntPath);
            // The raw name is still recorded even when it maps to no drive letter, so later
            // unnamed events on this object at least recover the raw path.
            source = dosPath is null ? PathSource.None : PathSource.Payload;

            // Remember the name against the FileObject so later events that carry none still resolve.
            if (fileObject != 0)
            {
                _files.Record(fileObject, ntPath, dosPath, data.ProcessID, data.TimeStamp, process.UserSid);
            }
        }
        else if (kind is FileEventKind.Create)
        {
            // A Create without a name is noted so the tracker can tell it apart from a named one.
            dosPath = null;
            // An unnamed Create does not fall through to the FileObject lookup. Its fileObject may
            // be zero; the tracker receives it as is.
            _files.RecordUnnamedCreate(fileObject, data.TimeStamp);
        }
        else if (fileObject != 0 && _files.TryGetFor(fileObject, process.UserSid,
                     data.ProcessID, out var seen, data.TimeStamp))
        {
            ntPath = seen.RawPath;
            dosPath = seen.DosPath;
            source = dosPath is null ? PathSource.None : PathSource.ObjectMap;
        }
        else
        {
            dosPath = null;
        }

        if (dosPath is null)
        {
            Interlocked.Increment(ref _unresolved);
        }

        string? dest = null;
        if (kind == FileEventKind.RenamePath)
        {
            // For a rename, FilePath is the destination. Path stays the source name recovered
            // above.
            dest = _paths.ToDosPath(TryGetString(data, "FilePath"));
            if (dest is null)
            {
                Interlocked.Increment(ref _unresolved);
            }
            else
            {
                // A rename carries its own destination. Take it over the FileObject-derived path.
                source = PathSource.Payload;
            }
        }

        if (traceThis
            && (TraceProcess is null || process.Name.Contains(TraceProcess, StringComparison.OrdinalIgnoreCase))
            && TraceKinds.Contains(kind.Value.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            var hit = fileObject != 0 && _files.TryGet(fileObject, out var entry);
            _log.LogInformation(
                "TRACE {Kind} obj {Obj:X} pid {Pid} ({Process}, sid {Sid}) for '{Name}' -> dos '{Dos}' target '{Target}' mapHit {MapHit} tracked {Tracked}",
                kind, fileObject, data.ProcessID, process.Name, process.UserSid ?? "<none>",
                tracedName ?? "<none>", dosPath ?? "<UNRESOLVED>", dest ?? "<none>", hit, _files.Count);
        }

        // Stop tracing an object once it is closed. Close is terminal.
        if (traceThis && kind == FileEventKind.Close && fileObject != 0)
        {
            _tracedObjects.TryRemove(fileObject, out _);
        }

        var fileEvent = new FileEvent(
            Kind: kind.Value,
            Timestamp: data.TimeStamp,
            Path: dosPath,
            RawPath: ntPath,
            TargetPath: dest,
            ProcessId: data.ProcessID,
            ProcessName: process.Name,
            SessionId: process.SessionId,
            UserSid: process.UserSid,
            PathSource: source);

        if (_channel.Writer.TryWrite(fileEvent))
        {
            Interlocked.Increment(ref _emitted);
        }
        else
        {
            Interlocked.Increment(ref _dropped);
        }

        // The object is forgotten only after the event is queued, because the Close itself may
        // have been resolved through this entry above. A FileObject pointer can be reused after
        // close, so a stale mapping would misname a later file.
        if (kind == FileEventKind.Close && fileObject != 0)
        {
            _files.Forget(fileObject);
        }
    }

    private static FileEventKind? MapKind(string eventName) =>
        eventName switch
        {
            "Create" => FileEventKind.Create,
            "CreateNewFile" => FileEventKind.CreateNewFile,
            "Write" => FileEventKind.Write,
            "RenamePath" => FileEventKind.RenamePath,

            // Both spellings map to SetInfo.
            "SetInformation" or "SetInfo" => FileEventKind.SetInfo,

            "DeletePath" => FileEventKind.DeletePath,

            "Cleanup" => FileEventKind.Cleanup,
            "Close" => FileEventKind.Close,

            _ => null,
        };

    private static string? TryGetString(TraceEvent data, string name)
    {
        try
        {
            return data.PayloadByName(name) as string;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An unknown or unparseable payload can throw rather than return null.
            // Swallow it rather than let one weird record kill the capture pump.
            return null;
        }
    }

    private static ulong TryGetPointer(TraceEvent data, string name)
    {
        try
        {
            // The pointer payload may be boxed as any of these integer types depending on the
            // parser and bitness. Anything else reads as 0, which callers treat as "no object".
            return data.PayloadByName(name) switch
            {
                ulong u => u,
                long l => (ulong)l,
                int i => (ulong)i,
                uint u => u,
                nint p => (ulong)p,
                _ => 0UL,
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Flags disposal first so the pump loop stops rebuilding. Disposing the session then unblocks
    /// Source.Process.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        _channel.Writer.TryComplete();
        _session?.Dispose();
        _session = null;

        if (_pump is not null)
        {
            // The wait is bounded. If the pump does not finish within five seconds, WaitAsync
            // throws a TimeoutException out of DisposeAsync.
            await _pump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
    }
}
