namespace TaskReminder.Contracts;

/// <summary>
/// An org member as returned by the user-management API (admin-only). Never carries the
/// password hash (ADR-003). <see cref="TimeZoneId"/> is IANA, <see cref="WorkdayStart"/> /
/// <see cref="WorkdayEnd"/> are wall-clock in that zone. <see cref="Roles"/> is the member's
/// organization-level role assignments.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string Email,
    string FullName,
    UserRole Role,
    bool IsActive,
    string TimeZoneId,
    TimeOnly WorkdayStart,
    TimeOnly WorkdayEnd,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastLoginAt,
    Guid? OrganizationId,
    string? OrganizationName,
    IReadOnlyList<RoleRefDto> Roles);
