/*
 * Immutable positional records with value equality; activity counts sit beside user and
 * organization details, and the request carries only a user id.
 */
namespace TaskReminder.Contracts;

/// <summary>
/// Both timestamps are nullable, so a user with no recorded login or action still fits.
/// </summary>
public sealed record AdminActivityDto(
    Guid UserId,
    string FullName,
    string Email,
    bool IsActive,
    Guid OrganizationId,
    string OrganizationName,
    DateTimeOffset? LastLoginAt,
    int UsersCreated,
    int TasksCreated,
    int OpenAssignments,
    int OpenQueries,
    DateTimeOffset? LastActionAt);

public sealed record ImpersonateRequest(Guid UserId);
