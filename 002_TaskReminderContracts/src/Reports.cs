/*
 * Two immutable positional records carry report data: totals and rates for one user, and one row
 * for each task assignment.
 */
namespace TaskReminder.Contracts;

/// <summary>
/// CompletedLate is optional and defaults to zero when a caller leaves it out.
/// </summary>
public sealed record UserReportDto(
    Guid UserId,
    string FullName,
    string Email,
    int Assigned,
    int Open,
    int Completed,
    int Overdue,
    double CompletionRate,
    double? AverageCompletionHours,
    int RemindersSent,
    int CompletedLate = 0);

public sealed record TaskReportRowDto(
    Guid TaskId,
    string Title,
    TaskPriority Priority,
    string AssigneeName,
    string AssigneeEmail,
    AssignmentStatus Status,
    DateTimeOffset AssignedAt,
    DateTimeOffset? DueAt,
    DateTimeOffset? CompletedAt,
    int? DelayMinutes,
    int ReminderCount,
    string CreatedByName,
    string OrganizationName,
    string CompletionNote);
