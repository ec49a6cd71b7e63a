/*
 * Starts and checks an agent per user SID; TryStart returns a detail string through its out
 * parameter.
 */
namespace Latch.Core.Sessions;

public interface IAgentLauncher
{
    bool TryStart(string userSid, out string detail);
    bool IsRunningFor(string userSid);
}
