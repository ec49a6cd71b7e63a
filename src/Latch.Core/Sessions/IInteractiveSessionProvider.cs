/*
 * Supplies the SIDs of logged-on users as a read-only list.
 */
namespace Latch.Core.Sessions;

public interface IInteractiveSessionProvider
{
    IReadOnlyList<string> LoggedOnUserSids();
}
