/*
 * Tests drive SpoSyncPlatform against a FakeHttp handler that returns canned responses and records
 * each request, then check both the returned values and the exact request URLs. Every platform
 * comes from the Platform helper, with one library binding, a token delegate and a null logger.
 * The last class checks that SpoAuthenticator's silent sign-in with no account yields no token.
 */
using System.Net;
using Latch.Core.Discovery;
using Latch.Core.Platforms;
using Latch.Platforms.Spo;
using Microsoft.Extensions.Logging.Abstractions;

namespace Latch.Tests;

public class SpoSyncPlatformTests
{
    private const string Site = "https://contoso.sharepoint.com/sites/team";
    private const string ListId = "1c7b7a8e-5c7e-4c35-9a52-0d2f1b8c9e11";
    private const string ItemId = Site + "/_api/web/GetFileById('aaaa-1111')";
    private const string FileJson = """{"UniqueId":"aaaa-1111","ETag":"\"{AAAA},3\"","Length":"2048","TimeLastModified":"2026-12-01T09:00:00Z"}""";

    /// <summary>
    /// The token delegate returns the given token for every call, and passing null simulates a
    /// signed-out user. The single binding maps one local folder to the site and list, so only
    /// paths under that folder are managed.
    /// </summary>
    private static SpoSyncPlatform Platform(FakeHttp http, string? token = "tok") =>
        new(new HttpClient(http), _ => Task.FromResult(token),
            new LibraryBindingSource(() => [new LibraryBinding(@"C:\Users\ann\Contoso\Team - Documents", ListId, "Team", Site, ListId: ListId)]),
            NullLogger.Instance);

    [Fact]
    public async Task A_local_path_resolves_through_its_library_to_the_file_by_id()
    {
        // The handler answers the library's RootFolder lookup with its server-relative folder and
        // every other request with FileJson, so request 0 is the folder lookup and request 1 is
        // the file lookup.
        var http = new FakeHttp(r => r.RequestUri!.AbsoluteUri.Contains("/RootFolder")
            ? FakeHttp.Json(HttpStatusCode.OK, """{"ServerRelativeUrl":"/sites/team/Shared Documents"}""")
            : FakeHttp.Json(HttpStatusCode.OK, FileJson));
        var platform = Platform(http);

        var item = await platform.ResolveAsync(@"C:\Users\ann\Contoso\Team - Documents\Plans\Q1 plan's.txt", CancellationToken.None);

        Assert.Equal(new RemoteItemIdentity(ItemId, "\"{AAAA},3\"", 2048, new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero)), item);
        var file = http.Requests[1].Request;
        // Traced example: the local tail Plans\Q1 plan's.txt is joined to the root folder with
        // forward slashes, spaces become %20, and the apostrophe is doubled for the OData string
        // literal and then encoded, giving %27%27.
        Assert.Equal(Site + "/_api/web/GetFileByServerRelativePath(decodedurl='/sites/team/Shared%20Documents/Plans/Q1%20plan%27%27s.txt')"
            + "?$select=UniqueId,ETag,Length,TimeLastModified", file.RequestUri!.OriginalString);
        Assert.Equal("Bearer tok", file.Headers.Authorization!.ToString());
        Assert.True(platform.IsManagedPath(@"C:\Users\ann\Contoso\Team - Documents\x.txt"));
        Assert.False(platform.IsManagedPath(@"C:\Temp\x.txt"));
        // A path outside every binding is not managed, and resolving it gives null rather than
        // throwing.
        Assert.Null(await platform.ResolveAsync(@"C:\Temp\x.txt", CancellationToken.None));
    }

    [Fact]
    public async Task A_check_out_refused_by_SharePoint_names_why()
    {
        // Each call builds a fresh platform whose handler returns the same status and body for
        // every request.
        async Task<AcquireResult> Acquire(HttpStatusCode status, string body) =>
            await Platform(new FakeHttp(_ => FakeHttp.Json(status, body))).AcquireAsync(new RemoteItemIdentity(ItemId), CancellationToken.None);
        const string lockedBody = """{"odata.error":{"code":"-2130575306","message":{"lang":"en-US","value":"The file is checked out for editing by bob."}}}""";

        // A 400 whose odata.error body reports a check-out maps to AlreadyLockedByOther, and the
        // message value becomes Detail.
        var locked = await Acquire(HttpStatusCode.BadRequest, lockedBody);
        Assert.Equal(AcquireFailureReason.AlreadyLockedByOther, locked.Reason);
        Assert.Equal("The file is checked out for editing by bob.", locked.Detail);
        Assert.Equal(AcquireFailureReason.AlreadyLockedByOther, (await Acquire((HttpStatusCode)423, "{}")).Reason);
        Assert.Equal(AcquireFailureReason.NotPermitted, (await Acquire(HttpStatusCode.Forbidden, "{}")).Reason);
        Assert.Equal(AcquireFailureReason.ItemNotFound, (await Acquire(HttpStatusCode.NotFound, "{}")).Reason);
        // A 500 with a body that is not JSON still maps to a reason instead of throwing.
        Assert.Equal(AcquireFailureReason.TransportOrUnknown, (await Acquire(HttpStatusCode.InternalServerError, "oops")).Reason);

        // A transport exception is turned into TransportOrUnknown, with the exception message as
        // Detail.
        var offline = await Platform(new FakeHttp(_ => throw new HttpRequestException("no route"))).AcquireAsync(new RemoteItemIdentity(ItemId), CancellationToken.None);
        Assert.Equal((AcquireFailureReason.TransportOrUnknown, "no route"), (offline.Reason!.Value, offline.Detail));
        // The handler throws if any request is sent, and the expected NotPermitted reflects the
        // missing token.
        var signedOut = await Platform(new FakeHttp(_ => throw new InvalidOperationException()), token: null).AcquireAsync(new RemoteItemIdentity(ItemId), CancellationToken.None);
        Assert.Equal(AcquireFailureReason.NotPermitted, signedOut.Reason);
    }

    [Fact]
    public async Task A_check_out_returns_the_item_as_it_stands_after_it()
    {
        // The check-out POST gets an empty OK, and any other request returns FileJson at version
        // 3.
        var http = new FakeHttp(r => r.Method == HttpMethod.Post ? new HttpResponseMessage(HttpStatusCode.OK) : FakeHttp.Json(HttpStatusCode.OK, FileJson));

        var result = await Platform(http).AcquireAsync(new RemoteItemIdentity(ItemId, "\"{AAAA},2\""), CancellationToken.None);

        Assert.True(result.Succeeded);
        // The input carried version 2 and the result carries 3, so the success path re-reads the
        // file after checking out instead of echoing its input.
        Assert.Equal("\"{AAAA},3\"", result.Identity!.CTag);
        Assert.Equal(ItemId + "/CheckOut()", http.Requests[0].Request.RequestUri!.OriginalString);
    }

    [Fact]
    public async Task Release_checks_in_with_the_comment_or_discards_the_check_out()
    {
        // The handler lambda captures status, so changing it later affects later requests on the
        // same platform.
        var status = HttpStatusCode.OK;
        var http = new FakeHttp(_ => FakeHttp.Json(status, """{"error":{"message":"denied"}}"""));
        var platform = Platform(http);

        await platform.ReleaseAsync(new RemoteItemIdentity(ItemId), ReleaseMode.CheckIn, "Checked in by Latch", CancellationToken.None);
        await platform.ReleaseAsync(new RemoteItemIdentity(ItemId), ReleaseMode.Discard, null!, CancellationToken.None);
        status = HttpStatusCode.Forbidden;
        var failed = await Assert.ThrowsAsync<HttpRequestException>(() =>
            platform.ReleaseAsync(new RemoteItemIdentity(ItemId), ReleaseMode.CheckIn, "x", CancellationToken.None));

        // The comment is URL-encoded inside the OData call, with checkintype=1 for CheckIn.
        Assert.Equal(ItemId + "/CheckIn(comment='Checked%20in%20by%20Latch',checkintype=1)", http.Requests[0].Request.RequestUri!.OriginalString);
        // Discard gets a null comment and calls UndoCheckOut, which takes none.
        Assert.Equal(ItemId + "/UndoCheckOut()", http.Requests[1].Request.RequestUri!.OriginalString);
        Assert.All(http.Requests, r => Assert.Equal(HttpMethod.Post, r.Request.Method));
        // A failed release throws HttpRequestException whose message includes the server's error
        // text.
        Assert.Contains("denied", failed.Message);
    }

    [Fact]
    public async Task An_item_gone_from_the_server_has_no_identity()
    {
        var http = new FakeHttp(_ => FakeHttp.Json(HttpStatusCode.NotFound, "{}"));

        // A 404 on the identity lookup gives null instead of an exception.
        Assert.Null(await Platform(http).GetIdentityAsync(new RemoteItemIdentity(ItemId), CancellationToken.None));
        Assert.StartsWith(ItemId + "?$select=", http.Requests[0].Request.RequestUri!.OriginalString);
    }
}

public class SpoAuthenticatorTests
{
    [Fact]
    public async Task Silent_sign_in_with_no_account_gives_no_token_and_never_prompts()
    {
        // A random client id and no cached account leave the silent path nothing to sign in with.
        var auth = new SpoAuthenticator(new SpoAuthOptions("organizations", Guid.NewGuid().ToString(), SpoAuthOptions.DefaultScopes));

        // With interactive false the call must return null rather than prompt, and Account stays
        // null.
        Assert.Null(await auth.GetTokenAsync(interactive: false, CancellationToken.None));
        Assert.Null(auth.Account);
    }
}
