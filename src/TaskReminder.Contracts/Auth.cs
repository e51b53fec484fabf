/*
 * Records for creating and updating user accounts, resetting passwords, and describing registered
 * devices. Creation leans on defaults, while an update restates the full profile.
 */
namespace TaskReminder.Contracts;

/// <summary>
/// Only Email, FullName and Password are required here; Role defaults to User, and the other fields
/// default to null.
/// </summary>
public sealed record CreateUserRequest(
    string Email,
    string FullName,
    string Password,
    UserRole Role = UserRole.User,
    string? TimeZoneId = null,
    TimeOnly? WorkdayStart = null,
    TimeOnly? WorkdayEnd = null,
    Guid? OrganizationId = null,
    IReadOnlyList<Guid>? RoleIds = null);

/// <summary>
/// Every field up to WorkdayEnd must be supplied; only RoleIds and Email may be omitted.
/// </summary>
public sealed record UpdateUserRequest(
    string FullName,
    UserRole Role,
    bool IsActive,
    string TimeZoneId,
    TimeOnly WorkdayStart,
    TimeOnly WorkdayEnd,
    IReadOnlyList<Guid>? RoleIds = null,
    string? Email = null);

public sealed record ResetPasswordRequest(string NewPassword);

public sealed record DeviceDto(
    Guid Id,
    string Name,
    string? ClientVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastSeenAt);
