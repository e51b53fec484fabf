namespace TaskReminder.Contracts.Audit;

// Targets exist but carry no name — names resolve only inside one
// tenant, and platform operators sit outside every tenant.
public sealed record AuditEventDto(
    Guid Id,
    AuditAction Action,
    string Summary,
    Guid? ActorId,
    string? ActorName,
    Guid? OnBehalfOfId,
    string? OnBehalfOfName,
    Guid? OrganizationId,
    string? OrganizationName,
    string? TargetType,
    Guid? TargetId,
    DateTimeOffset CreatedAt);
