/*
 * A help request (query) sent by a user, optionally about one of their assignments, and the query
 * with its messages as the portal returns it.
 */
namespace TaskReminder.Contracts;

public sealed record CreateQueryRequest(string Subject, string Message, Guid? AssignmentId);

public sealed record QueryDto(Guid Id, string Subject, QueryStatus Status, Guid? AssignmentId, DateTimeOffset CreatedAt);

public sealed record QueryMessageDto(string AuthorName, string Body, DateTimeOffset SentAt);

public sealed record QueryDetailDto(QueryDto Query, IReadOnlyList<QueryMessageDto> Messages);
