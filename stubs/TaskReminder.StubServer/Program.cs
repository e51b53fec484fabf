/*
 * A stand-in for the Task Reminder portal server: the API routes and notifications hub that the
 * agent uses, the portal side that causes its pushes (/portal/...), and the update feed with its
 * installer. Settings come from stubsettings.json next to the program; command-line arguments
 * override them.
 */
using System.Security.Claims;
using TaskReminder.Contracts;
using TaskReminder.StubServer;

Program.Build(args).Run();

public partial class Program
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "stubsettings.json")).AddCommandLine(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<PortalState>();
        builder.Services.AddHostedService<ReminderLoop>();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<PortalState>();

        // API calls and the hub need a live access token: from the header, or the query string that
        // SignalR uses for WebSockets.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api") && !ctx.Request.Path.StartsWithSegments("/api/auth") ||
                ctx.Request.Path.StartsWithSegments(HubRoutes.Notifications))
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : ctx.Request.Query["access_token"].ToString();
                if (state.UserOf(token) is not { } user)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.Id.ToString())], "Bearer"));
                ctx.Items[nameof(StubUser)] = user;
            }
            await next();
        });
        app.MapHub<NotificationHub>(HubRoutes.Notifications);

        app.MapPost("/api/auth/login", (LoginRequest r) =>
            state.Login(r) is { } auth ? Results.Ok(auth) : Problem(401, "Wrong email or password."));
        app.MapPost("/api/auth/refresh", (RefreshRequest r) =>
            state.Refresh(r.RefreshToken) is { } auth ? Results.Ok(auth) : Problem(401, "The session has expired."));
        app.MapPost("/api/auth/logout", (LogoutRequest r) =>
        {
            state.Logout(r.RefreshToken);
            return Results.NoContent();
        });

        app.MapGet("/api/assignments/mine", (HttpContext ctx, AssignmentFilter filter) => state.Mine(User(ctx).Id, filter));
        app.MapPost("/api/assignments/{id:guid}/acknowledge", (HttpContext ctx, Guid id) => Change(ctx, id, (a, now) =>
            a with { Status = a.Status == AssignmentStatus.Assigned ? AssignmentStatus.Acknowledged : a.Status, AcknowledgedAt = a.AcknowledgedAt ?? now }));
        app.MapPost("/api/assignments/{id:guid}/start", (HttpContext ctx, Guid id) => Change(ctx, id, (a, now) =>
            a with { Status = AssignmentStatus.InProgress, AcknowledgedAt = a.AcknowledgedAt ?? now }));
        app.MapPost("/api/assignments/{id:guid}/snooze", (HttpContext ctx, Guid id) => Change(ctx, id, (a, now) =>
            a with { SnoozeCount = a.SnoozeCount + 1, NextReminderAt = (a.NextReminderAt > now ? a.NextReminderAt.Value : now).AddMinutes(a.ReminderIntervalMinutes) }));
        app.MapPost("/api/assignments/{id:guid}/complete", (HttpContext ctx, Guid id, CompleteAssignmentRequest r) => Change(ctx, id, (a, now) =>
            a with
            {
                Status = AssignmentStatus.Completed, CompletedAt = now, CompletionNote = r.Note, NextReminderAt = null,
                CompletedLateMinutes = a.DueAt < now ? (int)(now - a.DueAt.Value).TotalMinutes : null
            }));
        app.MapPost("/api/queries", (HttpContext ctx, CreateQueryRequest r) => Run(() => Task.FromResult(state.CreateQuery(User(ctx), r))));

        app.MapPost("/portal/tasks", (CreateTaskRequest r) => Run(() => state.CreateTaskAsync(r)));
        app.MapPost("/portal/assignments/{id:guid}/cancel", (Guid id) => Run(() => state.CancelAsync(id)));
        app.MapPost("/portal/queries/{id:guid}/reply", (Guid id, ReplyRequest r) => Run(() => state.ReplyAsync(id, r.Message)));

        app.MapGet("/updates/feed", (IConfiguration config) =>
            new { Version = config["Updates:Version"], InstallerUrl = config["Updates:InstallerUrl"] });
        app.MapGet("/downloads/{file}", (string file) =>
            Path.Combine(AppContext.BaseDirectory, "downloads", Path.GetFileName(file)) is var path && File.Exists(path)
                ? Results.File(path, "application/octet-stream") : Results.NotFound());
        return app;

        Task<IResult> Change(HttpContext ctx, Guid id, Func<AssignmentDto, DateTimeOffset, AssignmentDto> change) =>
            Run(() => state.ChangeAsync(User(ctx).Id, id, change));
    }

    static StubUser User(HttpContext ctx) => (StubUser)ctx.Items[nameof(StubUser)]!;

    static IResult Problem(int status, string detail) => Results.Problem(detail, statusCode: status);

    /// <summary>Unknown ids answer 404 and a closed assignment 409, each with the reason.</summary>
    static async Task<IResult> Run<T>(Func<Task<T>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (KeyNotFoundException ex)
        {
            return Problem(404, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(409, ex.Message);
        }
    }
}
