/*
 * Report formats and status filters, and two immutable positional records that carry report data:
 * totals and rates for one user, and one row for each task assignment.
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

public enum ReportFormat
{
    Pdf,
    Excel
}

public enum ReportStatusFilter
{
    /// <summary>
    /// All has the value zero, so it is the default filter.
    /// </summary>
    All,
    Open,
    Completed,
    Overdue,         // past its expected finish (due date/time) and still not completed
    CompletedLate    // completed after its expected finish (due date/time)
}
