/*
 * Holds a minimal role reference and a fuller role record with counts.
 */
namespace TaskReminder.Contracts;
public sealed record RoleRefDto(Guid Id, string Name);

public sealed record RoleDto(
    Guid Id,
    string Name,
    string Description,
    int MemberCount,
    DateTimeOffset CreatedAt,
    int PermissionCount);
