using System.Collections.Concurrent;
using Latch.Ipc;

namespace Latch.Service;

/// <summary>
/// The <see cref="AgentReady"/> state most recently announced by each
/// signed-in account's agent, keyed by user SID.
/// </summary>
public sealed class AgentRegistry
{
    /// <summary>
    /// SIDs compare without regard to case, so the same account announced in different casing maps
    /// to one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentReady> _agents = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each announcement replaces the previous one whole; fields are never merged across
    /// announcements.
    /// </summary>
    public void Update(string userSid, AgentReady state) => _agents[userSid] = state;

    public void Remove(string userSid) => _agents.TryRemove(userSid, out _);

    /// <summary>
    /// True while <paramref name="userSid"/>'s agent is announced and reports
    /// that it can act on its platform.
    /// </summary>
    public bool CanAct(string userSid) => _agents.TryGetValue(userSid, out var state) && state.CanActOnPlatform;

    /// <summary>
    /// The storage platform that <paramref name="userSid"/>'s own agent reported
    /// owning, or <see langword="null"/> when no agent is currently announced.
    /// </summary>
    /// <remarks>
    /// Read per account: the latest announcement from any agent would stamp
    /// whichever account announced most recently onto everyone else.
    /// </remarks>
    public string? PlatformIdFor(string userSid)
    {
        return _agents.TryGetValue(userSid, out var state) ? state.PlatformId : null;
    }

    /// <summary>
    /// The account whose storage <paramref name="userSid"/>'s agent announced,
    /// or <see langword="null"/> when no agent is announced for that SID.
    /// </summary>
    /// <remarks>
    /// Same per-account reading as <see cref="PlatformIdFor"/>.
    /// </remarks>
    public string? SignedInUser(string userSid) =>
        _agents.TryGetValue(userSid, out var state) ? state.SignedInUser : null;

    /// <summary>
    /// Why <paramref name="userSid"/>'s announced licence decision refuses new
    /// locks, or <see langword="null"/> when it permits them or the agent has
    /// not announced one.
    /// </summary>
    public string? LicenceProblem(string userSid) =>
        _agents.TryGetValue(userSid, out var state) ? state.Licence is { MayTakeNewLocks: false } l ? l.Reason : null : null;
}
