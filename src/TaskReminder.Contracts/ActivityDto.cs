namespace TaskReminder.Contracts;

/// <summary>
/// One entry of an assignment's activity log — created by the system (follow-up) or an
/// admin/PM action (reminder, reopen, completion, priority change).
/// </summary>
/// <param name="ActorName">Display name of the admin/PM who acted, or null for system entries.</param>
public sealed record ActivityDto(
    Guid Id,
    ActivityType Type,
    string? ActorName,
    string? Note,
    DateTimeOffset OccurredAt);
