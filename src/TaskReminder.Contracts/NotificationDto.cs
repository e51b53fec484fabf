/*
 * A portal notification pushed to the agent; a QueryId links it to the query it is about.
 */
namespace TaskReminder.Contracts;

public sealed record NotificationDto(Guid Id, NotificationType Type, string Title, string? Message, Guid? QueryId);
