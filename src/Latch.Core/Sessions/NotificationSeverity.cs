/*
 * Grades notifications at three levels: Information, Warning and Action.
 */
namespace Latch.Core.Sessions;

public enum NotificationSeverity
{
    Information,
    Warning,
    Action
}
