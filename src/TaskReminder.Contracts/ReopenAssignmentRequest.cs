namespace TaskReminder.Contracts;

/// <summary>Manual reopen of a completed assignment — logged in the activity trail.</summary>
public sealed record ReopenAssignmentRequest(string? Note);

/// <summary>Completes an assignment, with the user's optional completion note.</summary>
public sealed record CompleteAssignmentRequest(string? Note);
