using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Latch.Core.Discovery;
using Latch.Core.Platforms;
using Microsoft.Extensions.Logging;

namespace Latch.Platforms.Spo;

/// <summary>
/// SharePoint Online over its REST API: a synced file is found through the library bindings,
/// checked out while it is edited, then checked in with a comment or its check-out discarded.
/// </summary>
/// <remarks>
/// An item's id is the REST address of its file by unique id
/// (<c>{site}/_api/web/GetFileById('{guid}')</c>), so every later call finds it from the id alone,
/// across restarts, and a file replaced at the same path reads as a different item. Its content
/// tag is the file's ETag.
/// </remarks>
public sealed class SpoSyncPlatform : ISyncPlatform
{
    private const string Fields = "?$select=UniqueId,ETag,Length,TimeLastModified";

    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string?>> _token;
    private readonly LibraryBindingSource _bindings;
    private readonly ILogger _log;
    private readonly ConcurrentDictionary<string, string> _rootFolders = new(StringComparer.OrdinalIgnoreCase);

    public SpoSyncPlatform(HttpClient http, SpoAuthenticator auth, LibraryBindingSource bindings, ILogger<SpoSyncPlatform> log)
        : this(http, ct => auth.GetTokenAsync(interactive: false, ct), bindings, log)
    {
    }

    internal SpoSyncPlatform(HttpClient http, Func<CancellationToken, Task<string?>> token, LibraryBindingSource bindings, ILogger log)
    {
        _http = http;
        _token = token;
        _bindings = bindings;
        _log = log;
    }

    public string Id => "spo";

    public LockModel LockModel => LockModel.VersionedCheckout;

    /// <summary>The sync client uploads the edit; the check-in must wait for it.</summary>
    public bool RequiresUploadConfirmation => true;

    public bool IsManagedPath(string localPath) => _bindings.Resolve(localPath) is not null;

    /// <summary>The item at <paramref name="localPath"/>, or null when no library holds it or the server has no such file.</summary>
    public async Task<RemoteItemIdentity> ResolveAsync(string localPath, CancellationToken ct)
    {
        if (_bindings.Resolve(localPath) is not { Binding.SiteUrl: { } site } bound)
            return null!;

        var root = await RootFolderAsync(site, bound.Binding.ListId ?? bound.Binding.DriveId, ct).ConfigureAwait(false);
        var path = string.Join("/", (root.TrimEnd('/') + "/" + bound.RelativePath).Split('/').Select(Literal));
        return (await ReadAsync(site, $"{site}/_api/web/GetFileByServerRelativePath(decodedurl='{path}')", ct).ConfigureAwait(false))!;
    }

    /// <summary>The item as the server has it now, or null when it is gone.</summary>
    public async Task<RemoteItemIdentity> GetIdentityAsync(RemoteItemIdentity known, CancellationToken ct) =>
        (await ReadAsync(SiteOf(known.ItemId), known.ItemId, ct).ConfigureAwait(false))!;

    public async Task<AcquireResult> AcquireAsync(RemoteItemIdentity item, CancellationToken ct)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, item.ItemId + "/CheckOut()", ct).ConfigureAwait(false);
            if (response is null)
                return AcquireResult.Fail(AcquireFailureReason.NotPermitted, "not signed in");
            if (!response.IsSuccessStatusCode)
            {
                var detail = await ErrorOf(response).ConfigureAwait(false);
                return AcquireResult.Fail(ReasonFor(response.StatusCode, detail), detail);
            }

            // Checking out can move the ETag, so the identity held is the one after it.
            var current = await ReadAsync(SiteOf(item.ItemId), item.ItemId, ct).ConfigureAwait(false);
            return AcquireResult.Ok(current ?? item);
        }
        catch (HttpRequestException ex)
        {
            return AcquireResult.Fail(AcquireFailureReason.TransportOrUnknown, ex.Message);
        }
    }

    public async Task ReleaseAsync(RemoteItemIdentity item, ReleaseMode mode, string comment, CancellationToken ct)
    {
        // checkintype 1 is a major version: what colleagues see as the file.
        var call = mode == ReleaseMode.CheckIn
            ? $"/CheckIn(comment='{Literal(comment ?? string.Empty)}',checkintype=1)"
            : "/UndoCheckOut()";
        using var response = await SendAsync(HttpMethod.Post, item.ItemId + call, ct).ConfigureAwait(false)
                             ?? throw new InvalidOperationException("not signed in");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{mode} of {item.ItemId} failed: {(int)response.StatusCode} {await ErrorOf(response).ConfigureAwait(false)}");
        _log.LogInformation("{Mode} {Item}", mode, item.ItemId);
    }

    private async Task<string> RootFolderAsync(string site, string listId, CancellationToken ct)
    {
        if (_rootFolders.TryGetValue(site + "|" + listId, out var known))
            return known;

        using var response = await SendAsync(HttpMethod.Get,
                                 $"{site}/_api/web/lists(guid'{listId}')/RootFolder?$select=ServerRelativeUrl", ct).ConfigureAwait(false)
                             ?? throw new InvalidOperationException("not signed in");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"library {listId} at {site}: {(int)response.StatusCode} {await ErrorOf(response).ConfigureAwait(false)}");
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var root = json.RootElement.GetProperty("ServerRelativeUrl").GetString() ?? "/";
        return _rootFolders[site + "|" + listId] = root;
    }

    private async Task<RemoteItemIdentity?> ReadAsync(string site, string file, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, file + Fields, ct).ConfigureAwait(false)
                             ?? throw new InvalidOperationException("not signed in");
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{file}: {(int)response.StatusCode} {await ErrorOf(response).ConfigureAwait(false)}");

        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var body = json.RootElement;
        long? size = body.TryGetProperty("Length", out var length)
            ? length.ValueKind == JsonValueKind.Number ? length.GetInt64()
            : long.TryParse(length.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null
            : null;
        DateTimeOffset? modified = body.TryGetProperty("TimeLastModified", out var time) && time.TryGetDateTimeOffset(out var at) ? at : null;
        return new RemoteItemIdentity(
            $"{site}/_api/web/GetFileById('{body.GetProperty("UniqueId").GetString()}')",
            body.TryGetProperty("ETag", out var etag) ? etag.GetString() : null,
            size,
            modified);
    }

    /// <summary>A request with the user's token, or null when there is no token without a prompt.</summary>
    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string url, CancellationToken ct)
    {
        var token = await _token(ct).ConfigureAwait(false);
        if (token is null)
            return null;
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("application/json;odata=nometadata");
        if (method == HttpMethod.Post)
            request.Content = new ByteArrayContent([]);
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    private static AcquireFailureReason ReasonFor(HttpStatusCode status, string detail) =>
        status switch
        {
            HttpStatusCode.NotFound => AcquireFailureReason.ItemNotFound,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => AcquireFailureReason.NotPermitted,
            (HttpStatusCode)423 or HttpStatusCode.Conflict => AcquireFailureReason.AlreadyLockedByOther,
            _ when detail.IndexOf("checked out", StringComparison.OrdinalIgnoreCase) >= 0 => AcquireFailureReason.AlreadyLockedByOther,
            _ => AcquireFailureReason.TransportOrUnknown,
        };

    /// <summary>SharePoint's own message, from <c>{"odata.error":{"message":{"value":…}}}</c>, else the status.</summary>
    private static async Task<string> ErrorOf(HttpResponseMessage response)
    {
        var text = response.Content is null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            using var json = JsonDocument.Parse(text);
            foreach (var name in new[] { "odata.error", "error" })
            {
                if (json.RootElement.TryGetProperty(name, out var error) && error.TryGetProperty("message", out var message))
                    return message.ValueKind == JsonValueKind.Object ? message.GetProperty("value").GetString() ?? text : message.GetString() ?? text;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
        }
        return text.Length > 0 ? text : response.ReasonPhrase ?? response.StatusCode.ToString();
    }

    private static string SiteOf(string itemId)
    {
        var api = itemId.IndexOf("/_api/", StringComparison.OrdinalIgnoreCase);
        return api < 0 ? itemId : itemId.Substring(0, api);
    }

    /// <summary>An OData string literal's content, escaped for a URL.</summary>
    private static string Literal(string text) => Uri.EscapeDataString(text.Replace("'", "''"));
}
