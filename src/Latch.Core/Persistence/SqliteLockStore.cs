using Latch.Core.Sessions;
using Microsoft.Data.Sqlite;

namespace Latch.Core.Persistence;

/// <summary>
/// <see cref="ILockStore"/> backed by the per-user SQLite database (default
/// <c>%LOCALAPPDATA%\Latch\latch.db</c>, WAL, <c>synchronous=FULL</c>). Every call opens a fresh
/// connection; Microsoft.Data.Sqlite pools them per path, so that's cheap. The one hard
/// requirement: when <see cref="RecordAsync"/> returns, the row is durable — the caller
/// acknowledges the lock back to CfAPI after this returns and relies on it surviving a crash.
/// </summary>
public sealed class SqliteLockStore : ILockStore
{
    private readonly string _connectionString;

    public SqliteLockStore(string databasePath)
    {
        // The connection string is built once and reused by every OpenAsync call; ReadWriteCreate
        // lets the first open create the database file if it is absent.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
    }

    public async Task InitialiseAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // IF NOT EXISTS makes this safe to run on every start, but it leaves an existing table
        // with a different layout unchanged.
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS held_locks (
                owner_sid     TEXT NOT NULL,
                document_path TEXT NOT NULL,
                platform_id   TEXT NOT NULL,
                item_id       TEXT NOT NULL,
                ctag          TEXT NULL,
                origin        INTEGER NOT NULL,
                acquired_at   TEXT NOT NULL,
                has_writes    INTEGER NOT NULL,
                PRIMARY KEY (owner_sid, document_path)
            );
            """;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task RecordAsync(PersistedLock held, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The upsert means recording the same owner and path again overwrites all non-key columns,
        // so a document never has two rows for one owner and the latest values win.
        command.CommandText =
            """
            INSERT INTO held_locks
                (owner_sid, document_path, platform_id, item_id, ctag, origin, acquired_at, has_writes)
            VALUES ($owner, $path, $platform, $item, $ctag, $origin, $acquired, $writes)
            ON CONFLICT(owner_sid, document_path) DO UPDATE SET
                platform_id = excluded.platform_id,
                item_id     = excluded.item_id,
                ctag        = excluded.ctag,
                origin      = excluded.origin,
                acquired_at = excluded.acquired_at,
                has_writes  = excluded.has_writes;
            """;
        command.Parameters.AddWithValue("$owner", held.OwnerSid);
        command.Parameters.AddWithValue("$path", held.DocumentPath);
        command.Parameters.AddWithValue("$platform", held.PlatformId);
        command.Parameters.AddWithValue("$item", held.ItemId);
        // A null CTag is passed as DBNull so the column stores SQL NULL; QueryAsync turns it back
        // into null through IsDBNull.
        command.Parameters.AddWithValue("$ctag", (object?)held.CTag ?? DBNull.Value);
        // Origin is stored as its integer value, so renumbering LockOrigin members would change
        // how existing rows read back.
        command.Parameters.AddWithValue("$origin", (int)held.Origin);
        // The round-trip "O" format keeps the offset and full precision, and QueryAsync parses it
        // back with RoundtripKind.
        command.Parameters.AddWithValue("$acquired", held.AcquiredAt.ToString("O"));
        // Stored as 0 or 1; the reader treats any nonzero value as true.
        command.Parameters.AddWithValue("$writes", held.HasWrites ? 1 : 0);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task RemoveAsync(string ownerSid, string documentPath, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A delete that matches no row affects zero rows without failing, so removing the same
        // lock twice is harmless.
        command.CommandText = "DELETE FROM held_locks WHERE owner_sid = $owner AND document_path = $path;";
        command.Parameters.AddWithValue("$owner", ownerSid);
        command.Parameters.AddWithValue("$path", documentPath);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<PersistedLock>> GetOutstandingAsync(CancellationToken ct = default) =>
        QueryAsync(ownerSid: null, ct);

    public Task<IReadOnlyList<PersistedLock>> GetOutstandingForAsync(string ownerSid, CancellationToken ct = default) =>
        QueryAsync(ownerSid, ct);

    private async Task<IReadOnlyList<PersistedLock>> QueryAsync(string? ownerSid, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The column order here fixes the ordinals 0 to 7 read below. A null owner returns every
        // owner's rows, and only fixed WHERE text is appended, with the owner bound as a
        // parameter.
        command.CommandText =
            "SELECT owner_sid, document_path, platform_id, item_id, ctag, origin, acquired_at, has_writes\n" +
            "FROM held_locks" +
            (ownerSid is null ? ";" : " WHERE owner_sid = $owner;");
        if (ownerSid is not null)
            command.Parameters.AddWithValue("$owner", ownerSid);

        var results = new List<PersistedLock>();
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            results.Add(new PersistedLock(
                OwnerSid: reader.GetString(0),
                DocumentPath: reader.GetString(1),
                PlatformId: reader.GetString(2),
                ItemId: reader.GetString(3),
                CTag: reader.IsDBNull(4) ? null : reader.GetString(4),
                Origin: (LockOrigin)reader.GetInt32(5),
                AcquiredAt: DateTimeOffset.Parse(reader.GetString(6), null, System.Globalization.DateTimeStyles.RoundtripKind),
                HasWrites: reader.GetInt32(7) != 0));
        }
        // An empty table or an unknown owner yields an empty list, not null.
        return results;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await using var pragma = connection.CreateCommand();
        // The synchronous setting is per connection, so it is reissued on each open; FULL makes
        // each commit sync to disk, which the durability RecordAsync promises depends on.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;";
        await pragma.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return connection;
    }
}
