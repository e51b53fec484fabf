/*
 * Keeps the notifications hub path in one constant for every caller to share.
 */
namespace TaskReminder.Contracts;

/// <summary>SignalR hub routes.</summary>
public static class HubRoutes
{
    public const string Notifications = "/hubs/notifications";
}
