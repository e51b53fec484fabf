namespace TaskReminder.Contracts.Assignments;

// What an owner can be picked from: the members of one organization
// (users), and the roles whose holders can be targeted as a role.
public sealed record AssignmentTargetsDto(
    IReadOnlyList<UserLookupDto> Users,
    IReadOnlyList<RoleDto> Roles);
