/*
 * Task priority levels from Low to Critical, and completion filters for listing assignments.
 */
namespace TaskReminder.Contracts;

public enum TaskPriority
{
    Low,
    Normal,
    High,
    Critical
}

public enum AssignmentFilter
{
    Open,
    Completed,
    All
}
