/*
 * Tests LicenceManager, HttpLicenceService, the licence caches and LicencePolicy, driven through
 * FakeHttp and a ManualClock fixed at one instant. Manager wires a manager to the fake handler at
 * a local base address, so no request leaves the process. The cases are a refusal sent with status
 * 200, an outage after a good answer, a key change, and a trial past its end.
 */
using System.Net;
using Latch.Core.Licensing;

namespace Latch.Tests;

public class LicensingTests
{
    private static readonly LicenceIdentity Who = new("user-1", "tenant-1", "KEY-1");
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero));

    private LicenceManager Manager(FakeHttp http, ILicenceCache cache) =>
        new(new HttpLicenceService(new HttpClient(http), "http://127.0.0.1:1"), cache, _clock);

    [Fact]
    public async Task A_refusal_is_an_answer_and_stops_new_locks()
    {
        // The status is 200, but the body carries an error object. The test expects this to count
        // as a definite refusal, not a transport failure, and to be cached as an answer with no
        // entitlement.
        var http = new FakeHttp(_ => FakeHttp.Json(HttpStatusCode.OK,
            """{"error":{"code":"no-seat","message":"no seat for this user"}}"""));
        var cache = new NullLicenceCache();

        var decision = await Manager(http, cache).RefreshAsync(Who, CancellationToken.None);

        Assert.Equal(LicenceVerdict.Refused, decision.Verdict);
        Assert.False(decision.MayTakeNewLocks);
        Assert.Contains("no seat for this user", decision.Reason);
        Assert.Null(cache.LastAnswer!.Entitlement);
        var (request, body) = Assert.Single(http.Requests);
        Assert.Equal("/v1/licence/validate", request.RequestUri!.AbsolutePath);
        Assert.Contains("\"licenceKey\":\"KEY-1\"", body);
    }

    [Fact]
    public async Task An_unreachable_service_leaves_the_last_answer_standing()
    {
        // The handler lambda captures status, so changing it later switches the next response from
        // a paid entitlement to a 503 error.
        var status = HttpStatusCode.OK;
        var http = new FakeHttp(_ => status == HttpStatusCode.OK
            ? FakeHttp.Json(status, """{"entitlement":{"kind":"paid","expiresAt":"2027-06-01T00:00:00Z"}}""")
            : FakeHttp.Json(status, """{"error":{"code":"down","message":"maintenance"}}"""));
        var cache = new NullLicenceCache();
        var manager = Manager(http, cache);

        Assert.Equal(LicenceVerdict.Licensed, (await manager.RefreshAsync(Who, CancellationToken.None)).Verdict);

        status = HttpStatusCode.ServiceUnavailable;
        // Thirteen hours later a second request goes out. With the service down, the verdict is
        // expected to be Grace, new locks are still allowed, and the cached paid answer stays in
        // place.
        _clock.Advance(TimeSpan.FromHours(13));
        var decision = await manager.RefreshAsync(Who, CancellationToken.None);

        Assert.Equal(2, http.Requests.Count);
        Assert.Equal(LicenceVerdict.Grace, decision.Verdict);
        Assert.True(decision.MayTakeNewLocks);
        Assert.Equal("paid", cache.LastAnswer!.Entitlement!.Kind);

        // Fifteen more days pass with no new request, yet Current turns to GraceExpired. The
        // verdict is worked out against the clock when read, not only on refresh.
        _clock.Advance(TimeSpan.FromDays(15));
        Assert.Equal(LicenceVerdict.GraceExpired, manager.Current.Verdict);
    }

    [Fact]
    public async Task A_new_key_forgets_the_old_answer_and_asks_at_once()
    {
        // A 200 body with neither an entitlement nor an error, only a detail, is expected to read
        // as a refusal.
        var http = new FakeHttp(_ => FakeHttp.Json(HttpStatusCode.OK, """{"detail":"unknown key"}"""));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var cache = new FileLicenceCache(path);
        cache.SaveAnswer(new LicenceCheck(new Entitlement("trial", null), _clock.GetUtcNow()));

        // The new key has surrounding spaces and the identity's own key is cleared, so the request
        // can only carry the trimmed new key. Reopening the cache from its file shows that the
        // trimmed key was saved.
        var decision = await Manager(http, cache).SetLicenceKeyAsync(" NEW-KEY ", Who with { LicenceKey = null }, CancellationToken.None);

        Assert.Equal(LicenceVerdict.Refused, decision.Verdict);
        Assert.Equal("NEW-KEY", new FileLicenceCache(path).LicenceKey);
        Assert.Contains("\"licenceKey\":\"NEW-KEY\"", http.Requests.Single().Body);
    }

    [Fact]
    public void An_ended_trial_is_expired_even_when_the_answer_is_fresh()
    {
        var now = _clock.GetUtcNow();
        // The entitlement ended a day ago while the answer is only an hour old. The expected
        // Expired verdict shows that the entitlement's end outweighs a fresh answer.
        var check = new LicenceCheck(new Entitlement("trial", now.AddDays(-1)), now.AddHours(-1));

        var decision = LicencePolicy.Decide(check, now);

        Assert.Equal(LicenceVerdict.Expired, decision.Verdict);
        Assert.Contains("trial", decision.Reason);
        Assert.Equal("Trial ended: new files won't be locked", LicenceWording.Summary(decision, check.Entitlement, now));
    }
}
