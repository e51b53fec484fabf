namespace TaskReminder.Contracts;

/// <summary>One page of results plus the total count (for page controls).</summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Page, int PageSize, int TotalCount);
