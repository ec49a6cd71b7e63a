using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Latch.Core.Licensing;

/// <summary>
/// Keeps a client's licence answer in hand so the acquire path never needs the network.
/// </summary>
/// <remarks>
/// An unreachable service is never a refusal: it leaves the last answer standing and the grace
/// clock running.
/// </remarks>
public sealed class LicenceManager
{
    /// <summary>
    /// Both constructor parameters are nullable, so every dependency except the service has a
    /// default.
    /// </summary>
    private readonly ILicenceService _service;
    private readonly ILicenceCache _cache;
    private readonly string? _policyKey;
    private readonly TimeProvider _clock;
    private readonly ILogger<LicenceManager> _log;
    /// <summary>
    /// Lets only one ask reach the service at a time. The due-check runs outside it, so two
    /// concurrent callers can still both ask in turn.
    /// </summary>
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    /// <remarks>
    /// The last verdict actually announced, rather than the last one computed: "nothing announced
    /// yet" and "the last thing said was Licensed" are different, and a manager whose first real
    /// answer is <see cref="LicenceVerdict.Licensed"/> must still say so once.
    /// </remarks>
    private LicenceVerdict? _announced;

    /// <param name="policyKey">
    /// The key to ask with when no key has been cached.
    /// </param>
    public LicenceManager(ILicenceService service, ILicenceCache? cache = null,
        TimeProvider? clock = null, ILogger<LicenceManager>? log = null, string? policyKey = null)
    {
        _service = service;
        _cache = cache ?? new NullLicenceCache();
        // Blank becomes null, so a whitespace policy key never hides the lack of a key.
        _policyKey = string.IsNullOrWhiteSpace(policyKey) ? null : policyKey.Trim();
        _clock = clock ?? TimeProvider.System;
        _log = log ?? NullLogger<LicenceManager>.Instance;
    }

    /// <summary>
    /// Raised when the verdict moves -- a tray needs telling without having to poll for it, and a
    /// timer's next interval is a function of the answer being announced.
    /// </summary>
    public event Action<LicenceDecision>? Changed;

    /// <summary>What to say right now, from the cached answer. Makes no network call.</summary>
    public LicenceDecision Current => LicencePolicy.Decide(_cache.LastAnswer, _clock.GetUtcNow());

    /// <summary>The cached entitlement, or null if there is none. For a UI: it owns its own words.</summary>
    public Entitlement? Entitlement => _cache.LastAnswer?.Entitlement;

    /// <summary>
    /// How long to wait before the next ask -- the regular cadence, or sooner if the cached answer
    /// is about to run out.
    /// </summary>
    /// <remarks>
    /// See <see cref="LicencePolicy.NextReview"/> for the arithmetic.
    /// </remarks>
    public TimeSpan NextReview(TimeSpan regular) =>
        LicencePolicy.NextReview(_cache.LastAnswer, _clock.GetUtcNow(), regular);

    /// <summary>
    /// The key the client asks with -- an explicit one if it has been given one (see
    /// <see cref="SetLicenceKeyAsync"/>), otherwise the policy key. Null on a
    /// call-sign-keyed deployment.
    /// </summary>
    public string? LicenceKey => _cache.LicenceKey ?? _policyKey;

    /// <summary>
    /// Asks the licence service now, if it is due or forced -- see
    /// <see cref="LicencePolicy.ShouldRevalidate"/> -- then returns the current verdict either
    /// way.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="force"/> is for an event, not a clock: something that changes what the
    /// service would say, such as a new key, needs a fresh answer before the clock would ask.
    /// </para>
    /// <para>
    /// A failed ask changes nothing: <c>LicenceAnswer.Unreachable</c> is a third answer, not a
    /// refusal.
    /// </para>
    /// </remarks>
    public async Task<LicenceDecision> RefreshAsync(LicenceIdentity identity, CancellationToken ct,
        bool force = false)
    {
        // A null identity skips the ask completely, and the call still reports the cached verdict.
        if (identity != null && (force || LicencePolicy.ShouldRevalidate(_cache.LastAnswer, _clock.GetUtcNow())))
        {
            // Cancellation can throw here, before the try block, so Release is only reached after
            // a successful wait.
            await _oneAtATime.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A key on the identity beats the cached key, which beats the policy key.
                await AskAsync(identity with { LicenceKey = identity.LicenceKey ?? LicenceKey }, ct)
                    .ConfigureAwait(false);
            }
            finally { _oneAtATime.Release(); }
        }

        // Re-read after the ask, so the verdict reflects any answer that was just saved.
        var decision = Current;
        // The event fires only when the verdict changes, not the reason. Days counting down in
        // Grace raise no event.
        if (_announced is not { } announced || announced != decision.Verdict)
        {
            // Set before handlers run, so a handler that calls RefreshAsync again does not
            // announce twice.
            _announced = decision.Verdict;
            _log.LogInformation("Licence: {Verdict} -- {Reason}", decision.Verdict, decision.Reason);
            Changed?.Invoke(decision);
        }
        return decision;
    }

    /// <summary>
    /// Applies a licence key and asks straight away -- the action behind the dialog's key box.
    /// </summary>
    public Task<LicenceDecision> SetLicenceKeyAsync(string key, LicenceIdentity identity,
        CancellationToken ct)
    {
        // Clears the cached answer, so until the forced ask returns, Current reads NeverChecked.
        // If the service is unreachable it stays that way, with no grace.
        _cache.SaveKey(key);
        return RefreshAsync(identity, ct, force: true);
    }

    private async Task AskAsync(LicenceIdentity identity, CancellationToken ct)
    {
        var answer = await _service.CheckAsync(identity, ct).ConfigureAwait(false);

        switch (answer)
        {
            case LicenceAnswer.Answered { Entitlement: var entitlement, Detail: var detail }:
                // Stamped with the client clock rather than the service's, so grace and staleness
                // are measured on one clock.
                _cache.SaveAnswer(new LicenceCheck(entitlement, _clock.GetUtcNow(), detail));
                break;
            // Only the two known cases are handled. Anything else would fall through silently and
            // change nothing.
            case LicenceAnswer.Unreachable { Detail: var detail }:
                // Not a refusal: the answer already held stands, and so does the clock it started.
                _log.LogDebug("Could not reach the licence service ({Detail}); using the cached answer",
                    detail);
                break;
        }
    }
}
