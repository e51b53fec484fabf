/*
 * Enumerates the actions recorded for auditing, covering sign-in, organizations, users, roles,
 * permissions, tasks, assignments, queries and impersonation.
 */
namespace TaskReminder.Contracts;

public enum AuditAction
{
    /// <summary>
    /// SignedIn has the value zero, so it is the default for an unset AuditAction.
    /// </summary>
    SignedIn,
    OrganizationCreated,
    OrganizationUpdated,
    UserCreated,
    UserUpdated,
    PasswordReset,
    RoleCreated,
    RoleUpdated,
    RoleDeleted,
    RoleMembersChanged,
    PermissionGranted,
    PermissionRevoked,
    TaskCreated,
    TaskUpdated,
    TaskCancelled,
    AssigneesAdded,
    AssignmentCancelled,
    AssignmentReopened,
    AssignmentCompleted,
    QueryCreated,
    QueryReplied,
    QueryResolved,
    ImpersonationStarted,
    ImpersonationEnded
}
