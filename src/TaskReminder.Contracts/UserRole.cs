/*
 * Account roles; User is zero and is also CreateUserRequest's default Role.
 */
namespace TaskReminder.Contracts;

public enum UserRole
{
    User,
    Admin,
    PlatformAdmin
}
