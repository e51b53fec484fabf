namespace TaskReminder.Contracts;

/// <summary>Detail view: one assignment plus its chronological activity log.</summary>
public sealed record AssignmentDetailDto(AssignmentDto Assignment, IReadOnlyList<ActivityDto> Activity);
