/*
 * A stand-in for the Task Reminder portal server: its in-memory state. Users come from settings;
 * tokens, assignments and queries live here for the life of the process. One lock guards it all,
 * and each change that the portal pushes goes to the user's hub connections.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using TaskReminder.Contracts;

namespace TaskReminder.StubServer;

public sealed record StubUser(string Email, string Password, string FullName)
{
    public Guid Id { get; } = Guid.NewGuid();
}

public sealed record CreateTaskRequest(string Email, string Title, string? Description, TaskPriority Priority,
    DateTimeOffset? DueAt, int ReminderIntervalMinutes);

public sealed record ReplyRequest(string Message);

/// <summary>The hub the agent connects to; connections are grouped by the signed-in user's id.</summary>
public sealed class NotificationHub : Hub<INotificationClient>;

public sealed class PortalState(IConfiguration config, IHubContext<NotificationHub, INotificationClient> hub)
{
    static readonly Guid OrganizationId = Guid.NewGuid();
    readonly object _gate = new();
    readonly List<StubUser> _users = config.GetSection("Stub:Users").Get<List<StubUser>>() ?? [];
    readonly Dictionary<string, (StubUser User, DateTimeOffset Expires)> _access = new();
    readonly Dictionary<string, (StubUser User, DateTimeOffset Expires)> _refresh = new();
    readonly Dictionary<Guid, AssignmentDto> _assignments = new();
    readonly Dictionary<Guid, (Guid UserId, QueryDetailDto Detail)> _queries = new();

    public AuthResponse? Login(LoginRequest request)
    {
        lock (_gate)
            return _users.Find(u => string.Equals(u.Email, request.Email, StringComparison.OrdinalIgnoreCase) && u.Password == request.Password)
                is { } user ? Issue(user) : null;
    }

    /// <summary>Rotates the tokens: the refresh token given is spent either way.</summary>
    public AuthResponse? Refresh(string refreshToken)
    {
        lock (_gate)
            return _refresh.Remove(refreshToken, out var s) && s.Expires > DateTimeOffset.UtcNow ? Issue(s.User) : null;
    }

    public void Logout(string refreshToken)
    {
        lock (_gate)
            _refresh.Remove(refreshToken);
    }

    public StubUser? UserOf(string accessToken)
    {
        lock (_gate)
            return _access.TryGetValue(accessToken, out var s) && s.Expires > DateTimeOffset.UtcNow ? s.User : null;
    }

    public PagedResult<AssignmentDto> Mine(Guid userId, AssignmentFilter filter)
    {
        lock (_gate)
        {
            var items = _assignments.Values.Where(a => a.UserId == userId && filter switch
            {
                AssignmentFilter.Open => IsOpen(a),
                AssignmentFilter.Completed => a.Status == AssignmentStatus.Completed,
                _ => true
            }).OrderBy(a => a.AssignedAt).ToList();
            return new PagedResult<AssignmentDto>(items, 1, Math.Max(items.Count, 1), items.Count);
        }
    }

    /// <summary>Changes one of the user's open assignments and pushes the result to them.</summary>
    public async Task<AssignmentDto> ChangeAsync(Guid userId, Guid id, Func<AssignmentDto, DateTimeOffset, AssignmentDto> change)
    {
        AssignmentDto updated;
        lock (_gate)
        {
            if (!_assignments.TryGetValue(id, out var a) || a.UserId != userId)
                throw new KeyNotFoundException("The assignment was not found.");
            if (!IsOpen(a))
                throw new InvalidOperationException($"The assignment is already {a.Status.ToString().ToLowerInvariant()}.");
            _assignments[id] = updated = change(a, DateTimeOffset.UtcNow);
        }
        await hub.Clients.User(userId.ToString()).AssignmentChanged(updated);
        return updated;
    }

    public async Task<AssignmentDto> CreateTaskAsync(CreateTaskRequest r)
    {
        var user = _users.Find(u => string.Equals(u.Email, r.Email, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("No such user.");
        var now = DateTimeOffset.UtcNow;
        var a = new AssignmentDto(Guid.NewGuid(), Guid.NewGuid(), r.Title, r.Description, r.Priority, r.DueAt, user.Id,
            user.FullName, user.Email, AssignmentStatus.Assigned, r.ReminderIntervalMinutes, now.AddMinutes(r.ReminderIntervalMinutes),
            0, 0, now, null, null, null, false, OrganizationId, Guid.Empty);
        lock (_gate)
            _assignments[a.Id] = a;
        await hub.Clients.User(user.Id.ToString()).TaskAssigned(a);
        return a;
    }

    public async Task<AssignmentDto> CancelAsync(Guid id)
    {
        AssignmentDto a;
        lock (_gate)
            a = _assignments[id] = (_assignments.GetValueOrDefault(id) ?? throw new KeyNotFoundException("The assignment was not found."))
                with { Status = AssignmentStatus.Cancelled, NextReminderAt = null };
        await hub.Clients.User(a.UserId.ToString()).AssignmentChanged(a);
        return a;
    }

    public QueryDetailDto CreateQuery(StubUser user, CreateQueryRequest r)
    {
        lock (_gate)
        {
            if (r.AssignmentId is { } id && !(_assignments.TryGetValue(id, out var a) && a.UserId == user.Id))
                throw new KeyNotFoundException("The assignment was not found.");
            var now = DateTimeOffset.UtcNow;
            var detail = new QueryDetailDto(new QueryDto(Guid.NewGuid(), r.Subject, QueryStatus.Open, r.AssignmentId, now),
                [new QueryMessageDto(user.FullName, r.Message, now)]);
            _queries[detail.Query.Id] = (user.Id, detail);
            return detail;
        }
    }

    public async Task<QueryDetailDto> ReplyAsync(Guid queryId, string message)
    {
        Guid userId;
        QueryDetailDto detail;
        lock (_gate)
        {
            (userId, var old) = _queries.GetValueOrDefault(queryId);
            if (old is null)
                throw new KeyNotFoundException("The query was not found.");
            detail = new QueryDetailDto(old.Query with { Status = QueryStatus.Answered },
                [.. old.Messages, new QueryMessageDto("Portal admin", message, DateTimeOffset.UtcNow)]);
            _queries[queryId] = (userId, detail);
        }
        await hub.Clients.User(userId.ToString()).NotificationCreated(new NotificationDto(Guid.NewGuid(), NotificationType.QueryReplied,
            $"Reply to “{detail.Query.Subject}”", message, queryId));
        return detail;
    }

    /// <summary>Sends each due reminder, and the overdue notice once a task's due time has passed.</summary>
    public async Task SendDueRemindersAsync()
    {
        var reminders = new List<AssignmentDto>();
        var overdue = new List<AssignmentDto>();
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var a in _assignments.Values.Where(IsOpen).ToList())
            {
                var next = a;
                if (a.DueAt <= now && !a.IsOverdue)
                    overdue.Add(next = next with { IsOverdue = true });
                if (a.NextReminderAt <= now)
                    reminders.Add(next = next with { ReminderCount = a.ReminderCount + 1, NextReminderAt = now.AddMinutes(a.ReminderIntervalMinutes) });
                _assignments[a.Id] = next;
            }
        }
        foreach (var a in overdue)
            await hub.Clients.User(a.UserId.ToString()).AssignmentOverdue(a);
        foreach (var a in reminders)
            await hub.Clients.User(a.UserId.ToString()).TaskReminder(new ReminderDto(a, a.ReminderCount));
    }

    static bool IsOpen(AssignmentDto a) => a.Status is not (AssignmentStatus.Completed or AssignmentStatus.Cancelled);

    AuthResponse Issue(StubUser user)
    {
        var now = DateTimeOffset.UtcNow;
        var access = RandomNumberGenerator.GetHexString(64);
        var refresh = RandomNumberGenerator.GetHexString(64);
        var response = new AuthResponse(access, now.AddSeconds(config.GetValue<int>("Stub:AccessTokenSeconds")), refresh,
            now.AddHours(config.GetValue<int>("Stub:RefreshTokenHours")),
            new CurrentUserDto(user.Id, user.Email, user.FullName, UserRole.User, "UTC", OrganizationId));
        _access[access] = (user, response.AccessTokenExpiresAt);
        _refresh[refresh] = (user, response.RefreshTokenExpiresAt);
        return response;
    }
}

/// <summary>The portal's reminder loop, every ReminderCheckSeconds.</summary>
public sealed class ReminderLoop(PortalState state, IConfiguration config) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(config.GetValue<double>("Stub:ReminderCheckSeconds")));
        while (await timer.WaitForNextTickAsync(stoppingToken))
            await state.SendDueRemindersAsync();
    }
}
