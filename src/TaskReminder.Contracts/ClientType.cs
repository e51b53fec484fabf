/*
 * Distinguishes the two client kinds, Web and Agent; Web is the zero default.
 */
namespace TaskReminder.Contracts;

public enum ClientType
{
    Web,
    Agent
}
