/*
 * An immutable positional record that repeats task fields (title, priority, due time) next to one
 * user's identity, so each assignment can be read without its task.
 */
namespace TaskReminder.Contracts;

/// <summary>
/// Every value except the trailing lateness must be passed in this order; omitting lateness makes
/// it null.
/// </summary>
public sealed record AssignmentDto(
    Guid Id,
    Guid TaskId,
    string Title,
    string? Description,
    TaskPriority Priority,
    DateTimeOffset? DueAt,
    Guid UserId,
    string UserFullName,
    string UserEmail,
    AssignmentStatus Status,
    int ReminderIntervalMinutes,
    DateTimeOffset? NextReminderAt,
    int ReminderCount,
    int SnoozeCount,
    DateTimeOffset AssignedAt,
    DateTimeOffset? AcknowledgedAt,
    DateTimeOffset? CompletedAt,
    string? CompletionNote,
    bool IsOverdue,
    Guid OrganizationId,
    Guid CreatedById,
    int? CompletedLateMinutes = null);
