/*
 * Types shared by the toast service: the action clicked, the activation it produces, and a
 * connection state.
 */
namespace TaskReminder.Agent.Services;

/// <summary>Which toast button (or the toast body) the user acted on.</summary>
public enum ToastAction
{
    /// <summary>
    /// Also the fallback when a click carries no recognised action.
    /// </summary>
    Open,
    Complete,
    Snooze,
    OpenAll,
    Help,
    OpenPortal
}

/// <summary>Where a click on a reminder came from: open a specific task or the whole list.</summary>
public sealed record ToastActivation(ToastAction Action, Guid? AssignmentId, string? Note = null, string? PortalPath = null);

public enum ConnectionStatus { Disconnected, Connecting, Connected }
