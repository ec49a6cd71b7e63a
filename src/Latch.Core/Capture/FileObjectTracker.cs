using System.Collections.Concurrent;

namespace Latch.Core.Capture;

/// <summary>
/// Connects a file's kernel object to the path it was opened under.
///
/// Write events arrive without a filename — the write IRP has no name to report — but
/// carry the file object, and Object Access auditing carries both. Remembering the
/// object at create is what gives a write a path. Object addresses are unique system-wide
/// for a live file, so a plain map suffices; the bound only guards a runaway writer.
/// </summary>
public sealed class FileObjectTracker
{
    private readonly int _capacity;
    private readonly Func<string, bool>? _isInteresting;
    private long _evictions;
    private long _skipped;
    private long _crossUser;
    private long _unnamedCreates;
    private long _lateCreates;
    private long _beforeCreate;
    private long _serviceLookups;
    private readonly ConcurrentDictionary<ulong, Entry> _map = new();

    public FileObjectTracker(int capacity = 250000, Func<string, bool>? isInteresting = null)
    {
        _capacity = capacity;
        _isInteresting = isInteresting;
    }

    public long Evictions => Interlocked.Read(ref _evictions);

    public long Skipped => Interlocked.Read(ref _skipped);

    public int Count => _map.Count;

    public long CrossUserLookups => Interlocked.Read(ref _crossUser);

    public void Record(ulong fileObject, string rawPath, string? dosPath, int processId, DateTimeOffset seen, string? ownerSid = null)
    {
        // Object address zero and an empty raw path carry nothing to look up later.
        if (fileObject == 0 || string.IsNullOrEmpty(rawPath))
            return;

        // A null dosPath bypasses the filter and is always recorded.
        if (_isInteresting != null && dosPath != null && !_isInteresting(dosPath))
        {
            Interlocked.Increment(ref _skipped);
            // An uninteresting reopen still ends whatever the object meant before.
            if (!IsNewerThan(fileObject, seen))
                _map.TryRemove(fileObject, out _);
            return;
        }

        // A create delivered after a newer one for the same object must not overwrite it.
        if (IsNewerThan(fileObject, seen))
        {
            Interlocked.Increment(ref _lateCreates);
            return;
        }

        // The count is checked without a lock, so under concurrent records the map can briefly
        // exceed capacity.
        if (_map.Count >= _capacity)
            EvictOldest();

        _map[fileObject] = new Entry(rawPath, dosPath, processId, seen, ownerSid);
    }

    private void EvictOldest()
    {
        // Removes a tenth of capacity in one pass, at least one. With the default 250000 that is
        // 25000 oldest entries, so the sort runs once per batch rather than on every insert.
        var victims = _map
            .OrderBy(kv => kv.Value.FirstSeen)
            .Take(Math.Max(1, _capacity / 10))
            .Select(kv => kv.Key)
            .ToArray();

        foreach (var key in victims)
        {
            if (_map.TryRemove(key, out _))
                Interlocked.Increment(ref _evictions);
        }
    }

    private bool IsNewerThan(ulong fileObject, DateTimeOffset when)
        => _map.TryGetValue(fileObject, out var existing) && existing.FirstSeen > when;

    public void RecordUnnamedCreate(ulong fileObject, DateTimeOffset seen)
    {
        if (fileObject == 0)
            return;

        Interlocked.Increment(ref _unnamedCreates);
        // An unnamed create still means a new open, so the old path no longer applies; a newer
        // entry is kept.
        if (!IsNewerThan(fileObject, seen))
            _map.TryRemove(fileObject, out _);
    }

    public long UnnamedCreates => Interlocked.Read(ref _unnamedCreates);

    public long LateCreates => Interlocked.Read(ref _lateCreates);

    public long LookupsBeforeCreate => Interlocked.Read(ref _beforeCreate);

    public bool TryGet(ulong fileObject, out Entry entry)
    {
        entry = default;
        return fileObject != 0 && _map.TryGetValue(fileObject, out entry);
    }

    /// <summary>
    /// An entry is handed out only if it was created at or before eventTime, the lookup is not from
    /// a service SID, and it belongs to the requester. A null requestingSid skips the identity
    /// checks.
    /// </summary>
    public bool TryGetFor(ulong fileObject, string? requestingSid, int requestingProcessId, out Entry entry, DateTimeOffset? eventTime = null)
    {
        if (!TryGet(fileObject, out entry))
            return false;

        // The object was recorded after this event happened, so the path belongs to a later open
        // and must not be attributed to it.
        if (eventTime is { } at && entry.FirstSeen > at)
        {
            Interlocked.Increment(ref _beforeCreate);
            entry = default;
            return false;
        }

        if (requestingSid == null)
            return true;

        if (IsServiceIdentity(requestingSid))
        {
            Interlocked.Increment(ref _serviceLookups);
            entry = default;
            return false;
        }

        if (entry.OwnerSid == null)
        {
            // With no recorded owner, only the opening process may resolve the object.
            if (entry.ProcessId == requestingProcessId)
                return true;
        }
        else if (string.Equals(entry.OwnerSid, requestingSid, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        Interlocked.Increment(ref _crossUser);
        // A mismatch also drops the entry, so one refused lookup ends the mapping for every later
        // caller until the object is recorded again.
        _map.TryRemove(fileObject, out _);
        entry = default;
        return false;
    }

    /// <summary>LocalSystem, LocalService and NetworkService.</summary>
    public static bool IsServiceIdentity(string sid)
        => sid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20";

    public long ServiceLookups => Interlocked.Read(ref _serviceLookups);

    public void Forget(ulong fileObject)
    {
        if (fileObject != 0)
            _map.TryRemove(fileObject, out _);
    }

    public readonly record struct Entry(string RawPath, string? DosPath, int ProcessId, DateTimeOffset FirstSeen, string? OwnerSid = null);
}
