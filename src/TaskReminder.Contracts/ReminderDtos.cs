/*
 * Immutable records for a numbered reminder about one assignment and for a report's completion
 * counts and rates.
 */
namespace TaskReminder.Contracts;

public sealed record ReminderDto(
    AssignmentDto Assignment,
    int ReminderNumber);

/// <summary>
/// CompletedLate may be omitted by callers and then defaults to zero.
/// </summary>
public sealed record ReportOverviewDto(
    int ActiveTasks,
    int OpenAssignments,
    int CompletedAssignments,
    int OverdueAssignments,
    double CompletionRate,
    double? AverageCompletionHours,
    int RemindersSent,
    int CompletedLate = 0);
