using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Latch.Core.Configuration;

/// <summary>
/// Keeps <see cref="LatchOptions.Policy"/> in step with HKLM while the agent runs.
/// </summary>
/// <remarks>
/// Polled, not event-driven: every call to <see cref="Refresh"/> reads the source anew.
/// </remarks>
public sealed class PolicyWatcher
{
    private readonly LatchOptions _options;
    private readonly IPolicySource _source;
    private readonly ILogger _log;
    private bool _failing;
    private IReadOnlyList<string> _lastProblems = [];

    /// <param name="options">The options the policy is applied over.</param>
    /// <param name="source">Administrator policy, wherever it is set.</param>
    /// <param name="log">Where the policy carried is logged.</param>
    public PolicyWatcher(LatchOptions options, IPolicySource source, ILogger? log = null)
    {
        _options = options;
        _source = source;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>
    /// Reads the policy now and applies it if it is not what is already in force.
    /// </summary>
    /// <param name="initial">
    /// Logs what is in force even if it changed not at all — for the start of the
    /// run, where an administrator setting and a missing one both need to be on the
    /// record.
    /// </param>
    /// <returns>Whether the effective options changed.</returns>
    public bool Refresh(bool initial = false)
    {
        PolicySnapshot? snapshot;
        try
        {
            snapshot = _source.Read();
        }
        catch (Exception ex)
        {
            // Only the first failure in a run of failures is logged, so a key that stays
            // unreadable doesn't flood the log on every poll.
            if (!_failing) _log.LogError(ex, "Could not read administrator policy at {Key}; " +
                                             "keeping the policy already in force", ManagedPolicy.RegistryPath);
            _failing = true;
            // A read failure leaves the policy already in force untouched instead of falling back
            // to none, so a transient error never lifts an administrator's settings.
            return false;
        }

        if (_failing)
            _log.LogInformation("Administrator policy at {Key} is readable again",
                ManagedPolicy.RegistryPath);
        _failing = false;

        var problems = new List<string>();
        // A null snapshot means the key is absent, and applying None then lifts any policy that
        // was in force before.
        var policy = snapshot is null ? ManagedPolicy.None : ManagedPolicy.From(snapshot.Values, snapshot.Lists, problems);
        var changed = _options.ApplyPolicy(policy, problems);

        // Problems are repeated only when the list differs from the previous poll, or at start, so
        // a persistent bad value is warned about once rather than on every poll.
        if (initial || !problems.SequenceEqual(_lastProblems))
            foreach (var problem in problems)
                _log.LogWarning("Administrator policy at {Key}: {Problem}",
                    ManagedPolicy.RegistryPath, problem);
        // Recorded even when nothing was logged, so the next poll compares against what is
        // actually set now.
        _lastProblems = problems;

        if (changed || initial)
        {
            // Reads the policy back from the options, so the log shows what was actually applied.
            var declared = _options.Policy.Describe().ToList();
            if (declared.Count == 0)
            {
                // An empty description after a change means the previous policy has just been
                // removed; at start it means none was ever set.
                if (changed) _log.LogInformation("Administrator policy removed: every setting is " +
                                                 "config.json's again");
                else _log.LogInformation("No administrator policy at {Key}; config.json decides",
                    ManagedPolicy.RegistryPath);
            }
            else
                _log.LogInformation("Administrator policy {Verb} from {Key}, and wins over " +
                                    "config.json: {Settings}",
                    initial ? "in force" : "changed", ManagedPolicy.RegistryPath,
                    string.Join("; ", declared));

            // Repeated at every start and every change while this choice stands, so its risk stays
            // on the record.
            if (_options.Policy.OfficeFormatPolicy == OfficeFormatPolicy.LockNoCoAuthoringEstate)
                _log.LogWarning("Administrator policy declares " +
                                $"{nameof(ManagedPolicy.OfficeFormatPolicy)}=" +
                                $"{OfficeFormatPolicy.LockNoCoAuthoringEstate}: .docx/.xlsx/.pptx " +
                                "WILL be locked. Correct only where no user has a Microsoft 365 Office " +
                                "licence; if any do, Latch may lock a file Office is co-authoring.");
        }

        return changed;
    }
}
