namespace TaskReminder.Contracts;

/// <summary>Manual reopen of a completed assignment — logged in the activity trail.</summary>
public sealed record ReopenAssignmentRequest(string? Note);
