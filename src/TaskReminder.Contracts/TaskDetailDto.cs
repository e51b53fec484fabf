/*
 * An immutable positional record bundling a task with its organisation and the list of its
 * assignment records.
 */
namespace TaskReminder.Contracts;

/// <summary>
/// Only the trailing time limit is optional; constructor calls that leave it out get null.
/// </summary>
public sealed record TaskDetailDto(
    Guid Id,
    string Title,
    string? Description,
    TaskPriority Priority,
    DateTimeOffset? DueAt,
    int ReminderIntervalMinutes,
    bool IsCancelled,
    DateTimeOffset CreatedAt,
    string CreatedByName,
    IReadOnlyList<AssignmentDto> Assignments,
    string OrganizationName,
    Guid OrganizationId,
    int? CompletionTimeLimitMinutes = null);
