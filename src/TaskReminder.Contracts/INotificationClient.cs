/*
 * Declares the typed methods the server calls on connected notification clients, each carrying one
 * payload record.
 */
using System.Threading.Tasks;

namespace TaskReminder.Contracts;

/// <summary>Server -> client push methods on the notifications hub.</summary>
public interface INotificationClient
{
    /// <summary>
    /// Three methods share AssignmentDto, so clients tell those events apart by method name.
    /// </summary>
    Task TaskAssigned(AssignmentDto assignment);
    Task TaskReminder(ReminderDto reminder);
    Task AssignmentChanged(AssignmentDto assignment);
    Task AssignmentOverdue(AssignmentDto assignment);
    Task NotificationCreated(NotificationDto notification);
}
