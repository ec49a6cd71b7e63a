using System;

namespace Latch.Core.Platforms;

/// <summary>
/// Raised by an embedder's service-backed ILockPresence when the ElevatedService
/// link cannot be established or used. The reason rides along so a
/// pin-to-decision request that could not be decided (the service had no reader
/// session for the user and never opened one) says so in its refusal instead of
/// reporting a generic "agent unavailable".
/// </summary>
public sealed class AgentUnavailableException : Exception
{
    /// <summary>
    /// Only a message is carried, so the refusal reason has to be written into it; there is no
    /// inner-exception constructor here.
    /// </summary>
    public AgentUnavailableException(string message) : base(message) { }
}
