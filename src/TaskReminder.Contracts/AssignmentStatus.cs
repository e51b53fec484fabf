/*
 * Lifecycle states of an assignment; Assigned is zero, so it is the default.
 */
namespace TaskReminder.Contracts;

public enum AssignmentStatus
{
    Assigned,
    Acknowledged,
    InProgress,
    Completed,
    Cancelled
}
