using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Latch.Windows;

/// <summary>Converts NT device paths (<c>\Device\HarddiskVolume3\…</c>) to DOS paths (<c>C:\…</c>).</summary>
/// <remarks>
/// ETW file events carry NT device paths. They must be reconciled with DOS paths before a
/// watch root can be matched.
///
/// The mapping is maintained by replaying the kernel's own table: ask each drive letter where it
/// points. It is a table of maybe two dozen entries, needs no p/invoke beyond
/// <c>QueryDosDeviceW</c>, performs no I/O per resolution, and is refreshed on a miss.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class NtPathResolver
{
    private readonly TimeProvider _clock;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDeviceW(string? lpDeviceName, StringBuilder lpTargetPath, uint ucchMax);

    private static readonly TimeSpan RefreshCooldown = TimeSpan.FromSeconds(10);
    private readonly Lock _refreshLock = new();

    /// <summary>Device path -> DOS mount, longest device path first so nested volumes match correctly.</summary>
    private volatile List<(string Device, string Dos)> _map = [];

    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;

    public NtPathResolver(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        Refresh();
    }

    /// <summary>How often a <c>ToDosPath</c> miss forced a refresh. Observed, not assumed.</summary>
    public long RefreshesOnMiss { get; private set; }

    public IReadOnlyList<(string Device, string Dos)> DeviceMap => _map;

    public void Refresh()
    {
        var list = new List<(string Device, string Dos)>();
        var buffer = new StringBuilder(1024);

        for (var letter = 'A'; letter <= 'Z'; letter++)
        {
            buffer.Clear();
            // Passing the capacity keeps the call within the 1024 characters the builder has
            // allocated. A return of 0 means the letter is not mapped.
            var written = QueryDosDeviceW($"{letter}:", buffer, (uint)buffer.Capacity);
            if (written == 0)
            {
                continue;
            }

            // Result is a NUL-separated multi-string; for a mounted drive the first entry is the device.
            var device = buffer.ToString();
            // The StringBuilder stops at the first NUL, so only the first target in the
            // multi-string is kept.
            if (device.Length > 0)
            {
                list.Add((device, $"{letter}:"));
            }
        }

        // Longest device first, so a device name that is a prefix of another is tried only after
        // the longer one. This works together with the boundary check below.
        list.Sort(static (a, b) => b.Device.Length.CompareTo(a.Device.Length));
        _map = list;

        lock (_refreshLock)
        {
            // The refresh is stamped after the scan, so an explicit Refresh also starts the
            // cooldown for miss-driven refreshes.
            _lastRefresh = _clock.GetUtcNow();
        }
    }

    /// <summary>
    /// Returns a DOS path for an NT path, or null when no mapping exists.
    /// A miss triggers a rate-limited refresh, so a drive letter mounted mid-session resolves
    /// on a later event without rescanning on every hit.
    /// </summary>
    public string? ToDosPath(string? ntPath)
    {
        var dos = TryResolve(ntPath);
        if (dos is not null || string.IsNullOrEmpty(ntPath))
        {
            return dos;
        }

        if (!TryBeginRefreshOnMiss())
        {
            return null;
        }

        Refresh();
        return TryResolve(ntPath);
    }

    /// <summary>Rate-limits miss-driven refreshes. True when the caller should refresh now.</summary>
    private bool TryBeginRefreshOnMiss()
    {
        lock (_refreshLock)
        {
            // At most one miss-driven refresh runs per ten seconds. Other misses in that window
            // return null without rescanning. The stamp is taken under the lock before the scan
            // runs, so concurrent misses do not all refresh.
            if (_clock.GetUtcNow() - _lastRefresh < RefreshCooldown)
            {
                return false;
            }

            _lastRefresh = _clock.GetUtcNow();
            RefreshesOnMiss++;
            return true;
        }
    }

    private string? TryResolve(string? ntPath)
    {
        if (string.IsNullOrEmpty(ntPath))
        {
            return null;
        }

        // Already a DOS path with a drive letter.
        if (ntPath.Length >= 2 && ntPath[1] == ':')
        {
            return ntPath;
        }

        // File objects may arrive as \??\C:\… (the object-manager form).
        if (ntPath.StartsWith(@"\??\", StringComparison.Ordinal)
            || ntPath.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            // Strips the four-character prefix: \??\C:\a becomes C:\a. A \??\ path that does not
            // name a drive letter falls through to the device table with the prefix removed.
            ntPath = ntPath[4..];
            if (ntPath.Length >= 2 && ntPath[1] == ':')
            {
                return ntPath;
            }
        }

        foreach (var (device, dos) in _map)
        {
            if (ntPath.StartsWith(device, StringComparison.OrdinalIgnoreCase))
            {
                // Require a separator boundary so \Device\Harddisk1 never matches \Device\Harddisk10.
                if (ntPath.Length == device.Length || ntPath[device.Length] == '\\')
                {
                    // Example: with \Device\HarddiskVolume3 mapped to C:, the path
                    // \Device\HarddiskVolume3\x\y.txt becomes C:\x\y.txt, and the bare device path
                    // becomes C:.
                    return dos + ntPath[device.Length..];
                }
            }
        }

        return null;
    }
}
