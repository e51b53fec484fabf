/*
 * Kinds of notification: task completed or overdue, and query received, replied or resolved.
 */
namespace TaskReminder.Contracts;

public enum NotificationType
{
    TaskCompleted,
    QueryReceived,
    QueryReplied,
    QueryResolved,
    TaskOverdue,
    DirectMessage
}
