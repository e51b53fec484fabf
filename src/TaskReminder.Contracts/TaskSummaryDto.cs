namespace TaskReminder.Contracts;

/// <summary>
/// Lightweight task representation used in lists and dashboards.
/// </summary>
public sealed record TaskSummaryDto(
    Guid Id,
    string Title,
    TaskPriority Priority,
    DateTimeOffset? DueAt,
    int ReminderIntervalMinutes,
    bool IsCancelled,
    DateTimeOffset CreatedAt,
    string CreatedByName,
    int TotalAssignees,
    int CompletedAssignees,
    string OrganizationName,
    int? CompletionTimeLimitMinutes = null);
