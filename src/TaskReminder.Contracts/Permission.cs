/*
 * Permissions that can be granted, covering tasks, users, roles, reports and queries.
 */
namespace TaskReminder.Contracts;

public enum Permission
{
    AssignTasks,
    ManageUsers,
    ManageRoles,
    ViewReports,
    HandleQueries
}
