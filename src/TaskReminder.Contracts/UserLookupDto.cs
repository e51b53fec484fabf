namespace TaskReminder.Contracts;

/// <summary>An org member exposed to admin/PM/system users for assignee search — no timezone, workday or role.</summary>
public sealed record UserLookupDto(Guid Id, string Email, string FullName);
