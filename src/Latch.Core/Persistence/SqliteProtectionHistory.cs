using System.Globalization;
using Latch.Core.Sessions;
using Microsoft.Data.Sqlite;

namespace Latch.Core.Persistence;

/// <summary>
/// The operator's protection record, durable across restarts — the same
/// well-known <c>latch.db</c> the operator log lives in.
///
/// <para>Two tiers, deliberately different:
/// <list type="bullet">
/// <item><description>The <b>recent-activity list is bounded</b> (<see cref="RecentLimit"/>
/// rows). Idle retirement leaves thousands of history rows; the last-10/20-protected-
/// sessions read model must never query that volume — it reads a tiny rolling window
/// instead.</description></item>
/// <item><description>The <b>per-owner rolling window</b> is an aggregate over a fixed
/// horizon (<see cref="WindowDays"/>), not the whole table. Both the recent list and the
/// window are loaded at startup and then maintained in memory on every append, so reads
/// never touch SQL; the window rotates on its own as days pass, with no completion
/// triggering a read path. Rows older than <see cref="RetentionDays"/> are pruned on
/// startup and, on a slow cadence, on the append path.</description></item>
/// </list></para>
///
/// <para><b>No global cardinal assumption</b> — every query and aggregate is per
/// <c>owner_sid</c>, so a second console account records and reports its own history.
/// Single-writer by design; internal synchronisation is a backstop.</para>
/// </summary>
public sealed class SqliteProtectionHistory : IProtectionHistory
{
    /// <summary>Most recent protected sessions surfaced per owner (the operator panel list).</summary>
    public const int RecentLimit = 20;

    /// <summary>Width of the automatic per-owner protection window, in days.</summary>
    public const int WindowDays = 7;

    /// <summary>
    /// Rows older than this are pruned. Comfortably longer than <see cref="WindowDays"/>, so
    /// pruning never eats a day the window still counts.
    /// </summary>
    public const int RetentionDays = 90;

    /// <summary>
    /// Pruning runs on the append path only every 200 appends. A long-running process can therefore
    /// briefly hold up to 199 appends' worth of rows past retention.
    /// </summary>
    private const int PruneEveryAppends = 200;

    private readonly string _connectionString;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Owner keys compare case-insensitively, so SIDs that differ only in letter case share one
    /// window. The loader in InitialiseAsync uses the same comparer.
    /// </summary>
    private readonly Dictionary<string, OwnerWindow> _windows = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private int _appendsSincePrune;

    /// <summary>Opens (or creates) the history database at <paramref name="databasePath"/>.</summary>
    public SqliteProtectionHistory(string databasePath, TimeProvider? clock = null)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
        // An injected TimeProvider controls both "now" and the local time zone used for day
        // buckets.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Rows loaded at the last startup prime — for the operator log line.</summary>
    public int LoadedSessions { get; private set; }

    /// <summary>Primes the in-memory windows from the durable table. Call once at startup.</summary>
    public async Task InitialiseAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);

        await using (var schema = connection.CreateCommand())
        {
            schema.CommandText = """
                CREATE TABLE IF NOT EXISTS protection_history (
                    id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    owner_sid     TEXT NOT NULL,
                    document_path TEXT NOT NULL,
                    outcome       INTEGER NOT NULL,
                    origin        INTEGER NOT NULL,
                    acquired_at   TEXT NOT NULL,
                    released_at   TEXT NOT NULL,
                    process_name  TEXT NULL
                );

                CREATE INDEX IF NOT EXISTS ix_protection_owner_released
                    ON protection_history (owner_sid, released_at);
                """;
            await schema.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Pruning runs before the window load so that aged-out rows are never read. The 90-day
        // retention is wider than the 7-day window, so it cannot remove a row the load needs.
        await PruneAsync(connection, ct).ConfigureAwait(false);

        // This is a moment-based cutoff and could cut a local day short at its start. ToSummary
        // only counts buckets from the day-based earliest onward.
        var cutoff = _clock.GetUtcNow().AddDays(-WindowDays);
        await using var query = connection.CreateCommand();
        query.CommandText = """
            SELECT owner_sid, document_path, outcome, origin, acquired_at, released_at, process_name
            FROM protection_history
            WHERE released_at >= $since
            ORDER BY released_at DESC;
            """;
        // Round-trip "O" strings compare correctly as text only when they share the same offset.
        // The >= filter and the index on released_at rely on every stored timestamp being written
        // with one consistent offset.
        query.Parameters.AddWithValue("$since", cutoff.ToString("O"));

        var loaded = new Dictionary<string, OwnerWindow>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await query.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var row = new ProtectionEvent(
                reader.GetString(0),
                reader.GetString(1),
                (ProtectionOutcome)reader.GetInt32(2),
                (LockOrigin)reader.GetInt32(3),
                ParseTime(reader.GetString(4)),
                ParseTime(reader.GetString(5)),
                reader.IsDBNull(6) ? null : reader.GetString(6));

            if (!loaded.TryGetValue(row.OwnerSid, out var window))
                loaded[row.OwnerSid] = window = new OwnerWindow();
            window.Add(row, LocalDayOf(row.ReleasedAt));
        }

        lock (_gate)
        {
            // The windows are swapped in one locked block. Readers see either the old state or the
            // fully loaded state, never a partially filled map.
            _windows.Clear();
            foreach (var (sid, window) in loaded) _windows[sid] = window;
            // The sum is taken from the freshly loaded windows before any SummaryFor call has
            // pruned them.
            LoadedSessions = loaded.Values.Sum(w => w.TotalInWindow);
        }
    }

    /// <inheritdoc />
    public async Task AppendAsync(ProtectionEvent completed, CancellationToken ct = default)
    {
        await using (var connection = await OpenAsync(ct).ConfigureAwait(false))
        {
            await using (var insert = connection.CreateCommand())
            {
                insert.CommandText = """
                    INSERT INTO protection_history
                        (owner_sid, document_path, outcome, origin, acquired_at, released_at, process_name)
                    VALUES ($owner, $path, $outcome, $origin, $acquired, $released, $process);
                    """;
                insert.Parameters.AddWithValue("$owner", completed.OwnerSid);
                insert.Parameters.AddWithValue("$path", completed.DocumentPath);
                insert.Parameters.AddWithValue("$outcome", (int)completed.Outcome);
                insert.Parameters.AddWithValue("$origin", (int)completed.Origin);
                insert.Parameters.AddWithValue("$acquired", completed.AcquiredAt.ToString("O"));
                insert.Parameters.AddWithValue("$released", completed.ReleasedAt.ToString("O"));
                insert.Parameters.AddWithValue("$process", completed.ProcessName ?? (object)DBNull.Value);
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The in-memory update happens only after the INSERT succeeds. If the write throws,
            // memory never counts a row the table does not hold.
            lock (_gate)
            {
                if (!_windows.TryGetValue(completed.OwnerSid, out var window))
                    _windows[completed.OwnerSid] = window = new OwnerWindow();
                // The event is bucketed by local day at append time, so reads never re-convert it.
                // A change to the clock's time zone affects only rows appended after the change.
                window.Add(completed, LocalDayOf(completed.ReleasedAt));
            }

            // Pruning rides the append path — the history table still accrues an idle
            // row on every retirement, and nothing else bounded it within a running session.
            // Amortised (every Nth append, not every one) to keep the write path cheap.
            if (Interlocked.Increment(ref _appendsSincePrune) >= PruneEveryAppends)
            {
                // The counter is reset after the threshold check, not atomically with it. Two
                // concurrent appends could both pass the check, which can only cause an extra
                // prune.
                Interlocked.Exchange(ref _appendsSincePrune, 0);
                await PruneAsync(connection, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task PruneAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var prune = connection.CreateCommand();
        prune.CommandText = "DELETE FROM protection_history WHERE released_at < $cutoff;";
        prune.Parameters.AddWithValue("$cutoff", _clock.GetUtcNow().AddDays(-RetentionDays).ToString("O"));
        await prune.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public ProtectionSummary SummaryFor(string ownerSid)
    {
        var today = LocalDayOf(_clock.GetUtcNow());
        // WindowDays - 1 makes the window include today: with WindowDays = 7 and today on the
        // 10th, earliest is the 4th, which gives seven calendar days.
        var earliest = today.AddDays(-(WindowDays - 1));

        lock (_gate)
        {
            if (!_windows.TryGetValue(ownerSid, out var window))
                return ProtectionSummary.Empty;

            // Age out anything beyond the window before reading.
            window.Prune(earliest, _clock.GetUtcNow().AddDays(-WindowDays));
            return window.ToSummary(today, earliest);
        }
    }

    // Days are bucketed by the calendar day in the clock's local time zone.
    private DateOnly LocalDayOf(DateTimeOffset moment) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(moment, _clock.LocalTimeZone).DateTime);

    /// <summary>
    /// RoundtripKind keeps the offset written by the "O" format, so a timestamp read back equals
    /// the one that was written.
    /// </summary>
    private static DateTimeOffset ParseTime(string stored) =>
        DateTimeOffset.Parse(stored, null, DateTimeStyles.RoundtripKind);

    // The write-path pragmas (journal_mode=WAL, synchronous=FULL) are applied on every
    // connection: synchronous is a per-connection setting, and History owns latch.db on its
    // own and does not rely on startup ordering having set either.
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);

        await using var pragma = connection.CreateCommand();
        // WAL with FULL sync trades some write speed for durability of every committed append.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;";
        await pragma.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        return connection;
    }

    /// <summary>
    /// One owner's last-<see cref="WindowDays"/> counts: a day-bucketed map plus a bounded
    /// recent-row list, both stored locally-bucketed so reads never re-convert history.
    /// </summary>
    private sealed class OwnerWindow
    {
        private readonly Dictionary<DateOnly, DayCount> _days = new();
        private readonly List<ProtectionEvent> _recent = new();

        public void Add(ProtectionEvent row, DateOnly day)
        {
            // A missing day yields the default DayCount of zero protected and zero lost, so the
            // first event of a day starts from zero.
            var counts = _days.GetValueOrDefault(day);
            _days[day] = row.WasProtected
                ? counts with { Protected = counts.Protected + 1 }
                : counts with { Lost = counts.Lost + 1 };

            _recent.Add(row);
            // Sorting newest-first after every add keeps _recent[0] as the latest release even
            // when rows arrive out of order, and lets the trim below always drop the oldest
            // entries. With at most RecentLimit + 1 rows, this sort stays cheap.
            _recent.Sort((a, b) => b.ReleasedAt.CompareTo(a.ReleasedAt));
            if (_recent.Count > RecentLimit)
                _recent.RemoveRange(RecentLimit, _recent.Count - RecentLimit);
        }

        public void Prune(DateOnly earliestDay, DateTimeOffset earliestMoment)
        {
            // The keys are copied with ToList before any removal, because removing from a
            // Dictionary while enumerating its key view throws.
            foreach (var day in _days.Keys.Where(d => d < earliestDay).ToList())
                _days.Remove(day);
            // The recent list is aged by exact moment, not by local day, so it can drop a row
            // whose local day the day map still counts. The recent list and the counts can
            // therefore disagree near the window's edge.
            _recent.RemoveAll(e => e.ReleasedAt < earliestMoment);
        }

        public ProtectionSummary ToSummary(DateOnly today, DateOnly earliest)
        {
            // Today's figure counts protected sessions only. Lost sessions show up solely in the
            // window total.
            var todayProtected = _days.TryGetValue(today, out var t) ? t.Protected : 0;

            var inWindow = _days.Where(kv => kv.Key >= earliest).ToList();
            var protectedCount = inWindow.Sum(kv => kv.Value.Protected);
            var lostCount = inWindow.Sum(kv => kv.Value.Lost);

            return new ProtectionSummary(
                todayProtected,
                protectedCount,
                lostCount,
                _recent.Count > 0 ? _recent[0].ReleasedAt : null,
                _recent.ToList());
        }

        public int TotalInWindow => _days.Values.Sum(d => d.Protected + d.Lost);

        private readonly record struct DayCount(int Protected, int Lost);
    }
}
