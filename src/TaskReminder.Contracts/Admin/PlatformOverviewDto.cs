/*
 * Groups eight integer counts into one immutable record with value-based equality.
 */
namespace TaskReminder.Contracts.Admin;

public sealed record PlatformOverviewDto(
    int Organizations,
    int Admins,
    int Users,
    int ActiveTasks,
    int OpenAssignments,
    int OpenQueries,
    int SignInsToday,
    int ActionsToday);
