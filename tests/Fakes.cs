/*
 * Test doubles shared by the tests: a clock moved by hand, an HTTP handler that answers from a
 * function and records each request, and fakes for the sync platform, its router, the notifier and
 * the local file state. The fakes expose settable properties and public lists. A test sets the
 * answers it wants before acting, then reads the lists to see what was asked.
 */
using System.Net;
using Latch.Core.Platforms;
using Latch.Core.Sessions;

namespace Latch.Tests;

/// <summary>A clock a test moves by hand.</summary>
internal sealed class ManualClock(DateTimeOffset start) : TimeProvider
{
    /// <summary>
    /// Changes only when a test sets it or calls Advance, and GetUtcNow returns it as is, so
    /// elapsed-time checks in tests are exact.
    /// </summary>
    public DateTimeOffset Now { get; set; } = start;
    public override DateTimeOffset GetUtcNow() => Now;
    /// <summary>
    /// Using UTC as the local zone keeps any local-time conversion equal to UTC.
    /// </summary>
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    public void Advance(TimeSpan by) => Now += by;
}

/// <summary>Answers each request with what the test's function returns, and keeps the requests.</summary>
internal sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read into a string before the answer is built, so a test can assert on the
        // serialized JSON that was sent, not just on the request object.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((request, body));
        return answer(request);
    }
}

/// <summary>A platform that grants every checkout and records what was asked of it.</summary>
internal sealed class FakePlatform : ISyncPlatform
{
    public string Id => "fake";
    public LockModel LockModel => LockModel.VersionedCheckout;
    public bool RequiresUploadConfirmation { get; set; } = true;
    /// <summary>
    /// Defaults to one known item. If it is set to null, ResolveAsync and GetIdentityAsync complete
    /// with null despite their non-null result type.
    /// </summary>
    public RemoteItemIdentity? Item { get; set; } = new("item-1", "ctag-1", 10);
    public AcquireResult? Refusal { get; set; }
    public List<(string ItemId, ReleaseMode Mode)> Releases { get; } = [];

    public bool IsManagedPath(string localPath) => true;
    public Task<RemoteItemIdentity> ResolveAsync(string localPath, CancellationToken ct) => Task.FromResult(Item!);
    public Exception? IdentityFailure { get; set; }
    /// <summary>
    /// Fails with IdentityFailure when that is set. Otherwise it returns the current Item, not the
    /// identity passed in.
    /// </summary>
    public Task<RemoteItemIdentity> GetIdentityAsync(RemoteItemIdentity known, CancellationToken ct) =>
        IdentityFailure is null ? Task.FromResult(Item!) : Task.FromException<RemoteItemIdentity>(IdentityFailure);
    public TaskCompletionSource? AcquireGate { get; set; }
    /// <summary>
    /// If AcquireGate is set, the call waits until the test completes it, which lets a test hold an
    /// acquire in flight; the token is not observed while waiting. The result is then Refusal if
    /// set, else a success for the given item.
    /// </summary>
    public async Task<AcquireResult> AcquireAsync(RemoteItemIdentity item, CancellationToken ct)
    {
        if (AcquireGate is not null)
            await AcquireGate.Task;
        return Refusal ?? AcquireResult.Ok(item);
    }
    public Task ReleaseAsync(RemoteItemIdentity item, ReleaseMode mode, string comment, CancellationToken ct)
    {
        // Each release is recorded with its mode, so a test can check how many releases happened
        // and of which kind.
        Releases.Add((item.ItemId, mode));
        return Task.CompletedTask;
    }
}

internal sealed class FakeRouter(ISyncPlatform? platform) : ISyncPlatformRouter
{
    public ISyncPlatform? Platform { get; set; } = platform;
    /// <summary>
    /// Ignores the owner and returns whatever Platform holds at the moment of the call, null
    /// included.
    /// </summary>
    public ISyncPlatform For(string ownerSid) => Platform!;
}

internal sealed class RecordingNotifier : ILatchNotifier
{
    public List<LatchNotification> Notifications { get; } = [];
    public List<LockOffer> Offers { get; } = [];

    public Task NotifyAsync(LatchNotification notification, CancellationToken ct)
    {
        Notifications.Add(notification);
        return Task.CompletedTask;
    }

    public Task OfferLockAsync(LockOffer offer, CancellationToken ct)
    {
        Offers.Add(offer);
        return Task.CompletedTask;
    }
}

internal sealed class FakeLocalFiles : ILocalFileState
{
    /// <summary>
    /// Applies to every path. Setting it to null makes GetSize return null for all of them.
    /// </summary>
    public long? Size { get; set; } = 10;
    public long? GetSize(string path) => Size;
    public DateTimeOffset? GetLastWriteTimeUtc(string path) => null;
    public bool Exists(string path) => true;
}
