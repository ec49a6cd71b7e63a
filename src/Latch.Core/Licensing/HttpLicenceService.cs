using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Latch.Core.Licensing;

/// <summary>
/// Licence checks done over HTTPS against the licensing service.
///
/// Two things matter here: that a failure stays a failure rather than
/// becoming an answer, and that a slow answer stops being waited for.
///
/// A refusal carries an <c>error</c> with code and message. A
/// successful reply carries the <c>entitlement</c> that was granted.
/// An answer that cannot be read is no licence, as surely as one that
/// never arrived.
/// </summary>
public sealed class HttpLicenceService : ILicenceService
{
    /// <summary>The public instance the product ships against.</summary>
    public const string DefaultBaseUrl = "https://licence.product.example";

    /// <summary>
    /// The waiting is bounded: long enough not to time out on a slow
    /// link, short enough that the user is not left waiting.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Identifies what is asking.
    /// </summary>
    public const string UserAgent = "Latch-Licence-Client/1";

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly ILogger<HttpLicenceService> _log;

    public HttpLicenceService(
        HttpClient http,
        string? baseUrl = null,
        ILogger<HttpLicenceService>? log = null)
    {
        _http = http;
        // A leading slash in the relative path replaces any path on the base address, so only
        // scheme, host and port of baseUrl are kept.
        _endpoint = new Uri(
            new Uri(baseUrl ?? DefaultBaseUrl),
            "/v1/licence/validate");
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<HttpLicenceService>.Instance;
    }

    public async Task<LicenceAnswer> CheckAsync(
        LicenceIdentity identity,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = JsonContent.Create(new Request(
                identity.UserId,
                identity.TenantId,
                identity.LicenceKey)),
        };
        // ParseAdd throws on a malformed value; the constant here is a single valid product token.
        request.Headers.UserAgent.ParseAdd(UserAgent);

        // Linked to the caller's token so either the caller or the deadline can stop the exchange;
        // the filter on the timeout catch below tells the two apart.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(ct);
        link.CancelAfter(Timeout);

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body reads that follow still
            // run under the same linked token and deadline.
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, link.Token)
                .ConfigureAwait(false);
            // A non-success status is not a decision, even when the body explains it; only the
            // message is passed on.
            if (!response.IsSuccessStatusCode)
            {
                return new LicenceAnswer.Unreachable(
                    await ReadErrorAsync(response, link.Token).ConfigureAwait(false));
            }

            var reply = await response.Content
                .ReadFromJsonAsync<Reply>(link.Token)
                .ConfigureAwait(false);
            // ReadFromJsonAsync yields null for a literal JSON null body; that is treated as no
            // answer rather than as a refusal.
            if (reply is not { } body)
            {
                return new LicenceAnswer.Unreachable("no licence");
            }

            // A readable reply without an entitlement is a decision: the service was reached and
            // said no, so it is Answered, unlike the transport failures below.
            if (body.Entitlement is not { } granted)
            {
                return new LicenceAnswer.Answered(
                    null,
                    body.Detail ?? body.Error?.Message ?? "not entitled");
            }

            // A missing kind becomes an empty string, which is never the trial kind and so falls
            // to the generic treatment; a missing expiry means the entitlement does not run out.
            return new LicenceAnswer.Answered(
                new Entitlement(granted.Kind ?? string.Empty, granted.ExpiresAt),
                body.Detail);
        }
        catch (HttpRequestException ex)
        {
            // Offline, DNS failure or TLS failure. Without a trustworthy
            // answer, the client keeps its last decision.
            _log.LogDebug(ex, "Licence service did not complete an exchange");
            return new LicenceAnswer.Unreachable("no licence");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our own clock running out, not the caller giving up, and
            // exactly what offline looks like.
            _log.LogDebug("Licence service did not answer in time");
            return new LicenceAnswer.Unreachable("no licence");
        }
        catch (ArgumentException ex)
        {
            // Covers an endpoint or payload the HTTP stack rejects before sending; still counted
            // as no answer, never as a grant.
            _log.LogWarning(ex, "Licence service request was malformed");
            return new LicenceAnswer.Unreachable("no licence");
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Licence service reply was not readable");
            return new LicenceAnswer.Unreachable("no licence");
        }
        catch (IOException ex)
        {
            // A connection dropping mid-body can surface as IOException rather than
            // HttpRequestException.
            _log.LogDebug(ex, "Licence service response could not be read");
            return new LicenceAnswer.Unreachable("no licence");
        }
    }

    /// <summary>
    /// The service answers refusals and malformed requests with a body
    /// of the form <c>{"error":{"code":…,"message":…}}</c>. Its message,
    /// or failing that its code, is the answer the caller should show;
    /// only a body that cannot be read leaves the generic fallback.
    ///
    /// Reading the body is what the caller is already awaiting, so it
    /// gets the same deadline.
    /// </summary>
    private static async Task<string> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        try
        {
            var problem = await response.Content
                .ReadFromJsonAsync<Reply>(ct)
                .ConfigureAwait(false);
            // Message is preferred over code; a body that parses to null or has no error object
            // still ends at the fallback text.
            return problem?.Error?.Message ?? problem?.Error?.Code ?? "no licence";
        }
        catch (Exception ex) when (
            ex is JsonException or HttpRequestException or OperationCanceledException)
        {
            return "no licence";
        }
    }

    // ----- wire format ------------------------------------------------

    private sealed record Request(
        [property: JsonPropertyName("userId")] string UserId,
        [property: JsonPropertyName("tenantId")] string TenantId,
        [property: JsonPropertyName("licenceKey")] string? LicenceKey);

    private sealed record Granted(
        [property: JsonPropertyName("kind")] string? Kind,
        [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt);

    private sealed record ServiceError(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message);

    private sealed record Reply(
        [property: JsonPropertyName("entitlement")] Granted? Entitlement,
        [property: JsonPropertyName("detail")] string? Detail,
        [property: JsonPropertyName("error")] ServiceError? Error);
}
