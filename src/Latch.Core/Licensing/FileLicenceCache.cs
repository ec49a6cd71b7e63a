using System.Text.Json;
using System.Text.Json.Serialization;

namespace Latch.Core.Licensing;

/// <summary>
/// The last licence answer and the licence key, in one small JSON file in the user's profile --
/// so a restart gets the same answer, and so does logging out and back in to the machine.
/// </summary>
/// <remarks>
/// <para>
/// This exists for the grace window, not for the dialog. Without it a restarted client with no
/// network would start with no answer at all, and Latch would sit there saying it never checked
/// while files quietly stopped being locked. The grace window's 14-day clock also has to carry
/// across a restart, which it cannot if it starts counting from the restart.
/// </para>
/// <para>
/// Cached per user, because Latch is. A service account has no licence and so reads as
/// <c>Refused</c> -- which is true of a service account, which must never check files out.
/// </para>
/// </remarks>
public sealed class FileLicenceCache : ILicenceCache
{
    /// <summary>Where that is, in the user's own profile.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Latch", "licence.json");

    /// <summary>
    /// Web defaults make reading case-insensitive, so a property name written in a different case
    /// still loads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Fixed at construction; every Write goes to the same file, even when that file failed to
    /// load.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Always the value most recently given to Write, so a failed disk write still leaves the
    /// answer in hand for this process.
    /// </summary>
    private Stored _stored;

    /// <summary>
    /// Opens the cache, reading what is already there. <paramref name="path"/> is overridable so a
    /// test does not have to fight over the real profile file (and so an uninstall can point its
    /// own run at the cache the application wrote).
    /// </summary>
    public FileLicenceCache(string? path = null)
    {
        // Null falls back to the profile path. An empty string is kept as it is and ends up in the
        // load or write failure.
        _path = path ?? DefaultPath;
        // Read may set LastLoadFailure, so the property has to be declared before anything checks
        // it.
        _stored = Read(_path);
    }

    /// <summary>Why the cache on disk could not be used, if it could not be. Null when all is well.</summary>
    /// <remarks>
    /// While it is not null, <see cref="LastAnswer"/> may be null even for a licensed user, which
    /// reads as never checked. The client must say so out loud rather than going quiet, for as long
    /// as this is not null.
    /// </remarks>
    public string? LastLoadFailure { get; private set; }

    /// <inheritdoc />
    public LicenceCheck? LastAnswer =>
        _stored.CheckedAt is { } at ? new LicenceCheck(_stored.Entitlement, at, _stored.Detail) : null;

    /// <inheritdoc />
    public string? LicenceKey => string.IsNullOrWhiteSpace(_stored.LicenceKey) ? null : _stored.LicenceKey;

    /// <inheritdoc />
    public void SaveAnswer(LicenceCheck answer) =>
        Write(_stored with { Entitlement = answer.Entitlement, CheckedAt = answer.CheckedAt, Detail = answer.Detail });

    /// <inheritdoc />
    public void SaveKey(string? key) =>
        Write(_stored with
        {
            LicenceKey = string.IsNullOrWhiteSpace(key) ? null : key.Trim(),
            // A new key is a new answer to give, and the old one is about a different account.
            Entitlement = null, CheckedAt = null, Detail = null,
        });

    /// <summary>
    /// Memory is updated first. A disk failure therefore loses only the restart copy, never the
    /// answer held now.
    /// </summary>
    private void Write(Stored stored)
    {
        _stored = stored;
        // A cache that cannot be written is only a colder start, because this holds the answer the
        // client keeps. Deliberately not made louder than that: a locked profile directory should
        // not stop the client from starting.
        try
        {
            // The profile folder may not exist yet on a first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(stored, Json));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Reuses the load-failure slot, so a write failure shows up through the same property.
            // A later successful write never clears it.
            LastLoadFailure = $"{_path}: could not be written -- {e.Message}";
        }
    }

    /// <summary>
    /// Every failure returns an empty record rather than throwing, so a bad cache reads as "never
    /// checked".
    /// </summary>
    private Stored Read(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, and that is treated as
            // empty.
            return JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Json) ?? new Stored();
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // First run: there is nothing cached, which is the normal starting point.
            return new Stored();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable cache is a colder start, not a failure -- and it is a recoverable one,
            // so it must not become the permanent lockout a failed licence check is, and must not
            // be allowed to fail silently either: a file that cannot be read is not "nothing cached".
            LastLoadFailure = $"{path}: {e.GetType().Name} -- {e.Message}";
            // The failure text is kept, but the bad file is left alone until the next Write
            // replaces it.
            return new Stored();
        }
    }

    /// <remarks>
    /// Named properties rather than the library's naming policy, so the file reads as the thing it
    /// holds and a renaming of a property cannot quietly change it.
    /// </remarks>
    private sealed record Stored
    {
        /// <summary>
        /// Each wire name is fixed here, so the on-disk shape only changes if one of these
        /// attributes changes.
        /// </summary>
        [JsonPropertyName("licenceKey")] public string? LicenceKey { get; init; }
        [JsonPropertyName("entitlement")] public Entitlement? Entitlement { get; init; }
        [JsonPropertyName("checkedAt")] public DateTimeOffset? CheckedAt { get; init; }
        [JsonPropertyName("detail")] public string? Detail { get; init; }
    }
}
