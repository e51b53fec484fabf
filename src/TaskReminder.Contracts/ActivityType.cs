/*
 * Kinds of entries in a task's activity history, from assignment through completion and
 * escalation.
 */
namespace TaskReminder.Contracts;

public enum ActivityType
{
    Assigned,
    Acknowledged,
    Started,
    Completed,
    Snoozed,
    Cancelled,
    Reopened,
    Escalated,
    IntervalChanged
}
