/*
 * Runs the agent's services against the stub portal server, started in-process on a loopback
 * port: one test a job, then the rules and error paths those jobs rest on.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TaskReminder.Agent.Services;
using TaskReminder.Contracts;
using Xunit;

namespace TaskReminder.Agent.Tests;

/// <summary>
/// One stub server serves every test in this class through IClassFixture, so its users, tokens,
/// assignments and queries pile up across tests. Each test therefore makes its own tasks, queries
/// and session directories and looks only at the ids it created.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before any test gets the fixture.
    /// </summary>
    WebApplication _app = null!;

    public Uri Url { get; private set; } = null!;
    public HttpClient Portal { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free loopback port. The command-line values override
        // stubsettings.json, as Program.Build adds them last. A 0.2-second check makes the stub's
        // reminder loop send reminders and overdue notices well inside the tests' 10-second waits.
        // Version 99.0.0 is the version the update test expects to be offered as newer.
        _app = Program.Build(["--urls", "http://127.0.0.1:0", "--Stub:ReminderCheckSeconds=0.2", "--Updates:Version=99.0.0"]);
        await _app.StartAsync();
        // After StartAsync, Urls holds the address actually bound, with its chosen port. The
        // trailing slash makes relative paths such as "portal/tasks" and "updates/feed" resolve
        // beneath it.
        Url = new Uri(_app.Urls.First() + "/");
        // This client drives the /portal routes, which the stub's token middleware does not check,
        // so it sends no access token.
        Portal = new HttpClient { BaseAddress = Url };
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

public sealed class AgentServicesTests(StubServerFixture stub) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// A new temporary directory gives each session store its own files, so one test never restores
    /// another test's saved session.
    /// </summary>
    static string NewDirectory() => Directory.CreateTempSubdirectory("taskreminder-tests").FullName;

    /// <summary>
    /// ReconnectDelaysSeconds is kept short so the realtime client retries quickly.
    /// RefreshMarginSeconds is passed through so a test can make the access token count as due for
    /// refresh on every call.
    /// </summary>
    AgentOptions Options(int refreshMarginSeconds = 5) => new()
    {
        ApiBaseUrl = stub.Url, WebPortalUrl = stub.Url, HttpTimeoutSeconds = 10,
        RefreshMarginSeconds = refreshMarginSeconds, ReconnectDelaysSeconds = [0, 1]
    };

    ApiClient Api(string directory, int refreshMarginSeconds = 5) =>
        new(Microsoft.Extensions.Options.Options.Create(Options(refreshMarginSeconds)), new SessionStore(directory), NullLogger<ApiClient>.Instance);

    /// <summary>
    /// Signs in through the real login route. Wrong credentials would surface here as an
    /// ApiException.
    /// </summary>
    async Task<ApiClient> SignedIn(string email, string password, string? directory = null, int refreshMarginSeconds = 5)
    {
        var api = Api(directory ?? NewDirectory(), refreshMarginSeconds);
        await api.LoginAsync(email, password, CancellationToken.None);
        return api;
    }

    /// <summary>
    /// The stub looks the user up by email, with case ignored, and pushes TaskAssigned to them. It
    /// sets NextReminderAt to the creation time plus the interval in minutes, so an interval of 0
    /// makes the first reminder due at once.
    /// </summary>
    async Task<AssignmentDto> AssignTask(string email, string title, DateTimeOffset? dueAt = null, int interval = 60)
    {
        using var response = await stub.Portal.PostAsJsonAsync("portal/tasks",
            new { Email = email, Title = title, Priority = TaskPriority.High, DueAt = dueAt, ReminderIntervalMinutes = interval });
        return (await response.Content.ReadFromJsonAsync<AssignmentDto>())!;
    }

    [Fact]
    public async Task SignIn_SetsCurrentUser_AndRefusesAWrongPassword()
    {
        using var api = await SignedIn("alex@example.com", "alex-pass");
        Assert.Equal("Alex Morgan", api.CurrentUser?.FullName);

        using var wrong = Api(NewDirectory());
        var ex = await Assert.ThrowsAsync<ApiException>(() => wrong.LoginAsync("alex@example.com", "nope", CancellationToken.None));
        // This text is the detail of the stub's 401 problem response, which the agent passes on as
        // the exception message.
        Assert.Equal("Wrong email or password.", ex.Message);
        Assert.Null(wrong.CurrentUser);
    }

    [Fact]
    public async Task Restart_RestoresTheSavedSession_AndNoneWithoutOne()
    {
        var directory = NewDirectory();
        // The empty block disposes the first client at once, leaving only what it saved in the
        // directory, as after a restart.
        using (await SignedIn("alex@example.com", "alex-pass", directory)) { }

        using var restarted = Api(directory);
        Assert.True(await restarted.TryRestoreSessionAsync());
        Assert.Equal("alex@example.com", restarted.CurrentUser?.Email);

        using var fresh = Api(NewDirectory());
        // An empty directory holds no saved session, so there is nothing to restore.
        Assert.False(await fresh.TryRestoreSessionAsync());
    }

    [Fact]
    public async Task Assignments_AreListed_AndActedOn_UntilCompleted()
    {
        using var api = await SignedIn("alex@example.com", "alex-pass");
        var task = await AssignTask("alex@example.com", "File the report");
        Assert.Contains((await api.GetOpenAssignmentsAsync()).Items, a => a.Id == task.Id);

        Assert.Equal(AssignmentStatus.Acknowledged, (await api.AcknowledgeAsync(task.Id)).Status);
        Assert.Equal(AssignmentStatus.InProgress, (await api.StartAsync(task.Id)).Status);
        var snoozed = await api.SnoozeAsync(task.Id);
        // The task was created with its next reminder 60 minutes after creation, still in the
        // future. The stub adds the interval to that time rather than to now: created at T, the
        // reminder falls at T+60, and after snoozing at T+120.
        Assert.Equal(task.NextReminderAt!.Value.AddMinutes(60), snoozed.NextReminderAt);
        var done = await api.CompleteAsync(task.Id, "Sent to finance");
        Assert.Equal((AssignmentStatus.Completed, "Sent to finance"), (done.Status, done.CompletionNote));

        Assert.DoesNotContain((await api.GetOpenAssignmentsAsync()).Items, a => a.Id == task.Id);
        // The stub refuses changes to a closed assignment with a 409, naming the status in lower
        // case.
        var again = await Assert.ThrowsAsync<ApiException>(() => api.CompleteAsync(task.Id, null));
        Assert.Equal("The assignment is already completed.", again.Message);
        // An id the stub does not know gets a 404, which also reaches the caller as an
        // ApiException.
        await Assert.ThrowsAsync<ApiException>(() => api.StartAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task HelpRequest_CreatesAQuery()
    {
        using var api = await SignedIn("alex@example.com", "alex-pass");
        var task = await AssignTask("alex@example.com", "Order toner");
        // The stub accepts an AssignmentId only if that assignment belongs to the signed-in user,
        // and otherwise answers 404.
        var created = await api.CreateQueryAsync(new CreateQueryRequest("Help with: Order toner", "Which supplier?", task.Id), CancellationToken.None);
        Assert.Equal(("Help with: Order toner", task.Id), (created.Query.Subject, created.Query.AssignmentId));
    }

    [Fact]
    public async Task SignOut_LeavesNoSessionToRestore()
    {
        var directory = NewDirectory();
        using var api = await SignedIn("alex@example.com", "alex-pass", directory);
        await api.LogoutAsync();
        Assert.Null(api.CurrentUser);

        using var restarted = Api(directory);
        // After sign-out the same directory yields no session, so logout clears what was saved as
        // well as CurrentUser.
        Assert.False(await restarted.TryRestoreSessionAsync());
    }

    [Fact]
    public async Task RevokedSession_RaisesSessionExpired_AndThrows()
    {
        var directory = NewDirectory();
        using var api = await SignedIn("alex@example.com", "alex-pass", directory, refreshMarginSeconds: 3600);
        // A second client restoring from the same store rotates the refresh token, so the server
        // revokes the first client's one.
        using (var other = Api(directory))
            Assert.True(await other.TryRestoreSessionAsync());

        var expired = false;
        api.SessionExpired += (_, _) => expired = true;
        // With an hour-long margin the first call must refresh first. The stub has already removed
        // the refresh token this client holds, so the refresh is refused. The client then raises
        // SessionExpired, throws, and drops CurrentUser.
        await Assert.ThrowsAsync<SessionExpiredException>(() => api.GetOpenAssignmentsAsync());
        Assert.True(expired);
        Assert.Null(api.CurrentUser);
    }

    [Fact]
    public async Task AccessToken_IsRefreshedOnlyWhenItLapsesWithinTheMargin()
    {
        // The test relies on the stub's access tokens lasting less than an hour. With a
        // 3600-second margin, every request for a token triggers a refresh, and each refresh
        // issues a new random token.
        using var early = await SignedIn("alex@example.com", "alex-pass", refreshMarginSeconds: 3600);
        var first = await early.GetAccessTokenAsync(CancellationToken.None);
        Assert.NotEqual(first, await early.GetAccessTokenAsync(CancellationToken.None));

        using var fresh = await SignedIn("alex@example.com", "alex-pass");
        // With the default 5-second margin, a token that has just been issued is reused, so two
        // calls in a row return the same one.
        Assert.Equal(await fresh.GetAccessTokenAsync(CancellationToken.None), await fresh.GetAccessTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Realtime_DeliversThePortalsPushes()
    {
        using var api = await SignedIn("sam@example.com", "sam-pass");
        await using var realtime = new RealtimeClient(api, Microsoft.Extensions.Options.Options.Create(Options()), NullLogger<RealtimeClient>.Instance);
        var connected = new TaskCompletionSource();
        var assigned = new TaskCompletionSource<AssignmentDto>();
        var reminded = new TaskCompletionSource<ReminderDto>();
        var overdue = new TaskCompletionSource<AssignmentDto>();
        var cancelled = new TaskCompletionSource<AssignmentDto>();
        var notified = new TaskCompletionSource<NotificationDto>();
        // Each TaskCompletionSource turns the first event of its kind into something the test can
        // await. TrySetResult ignores later events, such as the repeat reminders that an interval
        // of 0 brings on every tick.
        realtime.Connected += () => connected.TrySetResult();
        realtime.TaskAssigned += a => assigned.TrySetResult(a);
        realtime.TaskReminder += r => reminded.TrySetResult(r);
        // Assignment changes are sorted by their state: cancelled ones and overdue ones each
        // complete their own source. Any other change maps to null and is ignored.
        realtime.AssignmentChanged += a =>
            (a.Status == AssignmentStatus.Cancelled ? cancelled : a.IsOverdue ? overdue : null)?.TrySetResult(a);
        realtime.NotificationCreated += n => notified.TrySetResult(n);
        await realtime.StartAsync();
        // The test waits for the connection before assigning the task, because the stub sends
        // pushes only to the user's current connections. A push sent before the connection exists
        // would be lost.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ConnectionStatus.Connected, realtime.Status);

        // The task is already one minute past due and has an interval of 0. On the next 0.2-second
        // tick, the stub therefore both marks it overdue and sends the first reminder.
        var task = await AssignTask("sam@example.com", "Late task", DateTimeOffset.UtcNow.AddMinutes(-1), interval: 0);
        Assert.Equal(task.Id, (await assigned.Task.WaitAsync(TimeSpan.FromSeconds(10))).Id);
        // The reminder number is the stub's ReminderCount after that first increment, which is 1.
        Assert.Equal(1, (await reminded.Task.WaitAsync(TimeSpan.FromSeconds(10))).ReminderNumber);
        Assert.Equal(task.Id, (await overdue.Task.WaitAsync(TimeSpan.FromSeconds(10))).Id);
        (await stub.Portal.PostAsync($"portal/assignments/{task.Id}/cancel", null)).Dispose();
        Assert.Equal(task.Id, (await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(10))).Id);

        var query = await api.CreateQueryAsync(new CreateQueryRequest("Access", "I need access", null), CancellationToken.None);
        (await stub.Portal.PostAsJsonAsync($"portal/queries/{query.Query.Id}/reply", new { Message = "Granted" })).Dispose();
        var notification = await notified.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((NotificationType.QueryReplied, query.Query.Id, "Granted"), (notification.Type, notification.QueryId, notification.Message));

        await realtime.StopAsync();
        Assert.Equal(ConnectionStatus.Disconnected, realtime.Status);
    }

    /// <summary>
    /// Builds an update service aimed at the stub's feed. The allowed download path prefix and the
    /// size cap can be changed per test.
    /// </summary>
    AppUpdateService Updates(string prefix = "/downloads/", long maximumBytes = 1_000_000) =>
        new(Microsoft.Extensions.Options.Options.Create(new UpdateOptions
        {
            Enabled = true, FeedUrl = new Uri(stub.Url, "updates/feed"), AllowedDownloadPathPrefix = prefix,
            InitialDelaySeconds = 1, CheckIntervalHours = 1, RemindLaterHours = 1, HttpTimeoutSeconds = 10, MaximumInstallerBytes = maximumBytes
        }), NullLogger<AppUpdateService>.Instance);

    [Fact]
    public async Task UpdateCheck_DownloadsANewerInstaller_OnlyFromTheAllowedPathAndSize()
    {
        using var updates = Updates();
        var update = await updates.DownloadNewerAsync(CancellationToken.None);
        Assert.Equal(new Version(99, 0, 0), update!.Version);
        // The installer is served from the downloads folder beside the stub. Its route name is
        // kept and other path parts are dropped.
        Assert.Contains("stand-in installer", File.ReadAllText(update.InstallerPath));

        using var elsewhere = Updates(prefix: "/trusted/");
        // The feed's installer lies under /downloads/, so an allowed prefix of /trusted/ rejects
        // it before anything is installed.
        await Assert.ThrowsAsync<InvalidDataException>(() => elsewhere.DownloadNewerAsync(CancellationToken.None));
        using var tooLarge = Updates(maximumBytes: 10);
        await Assert.ThrowsAsync<InvalidDataException>(() => tooLarge.DownloadNewerAsync(CancellationToken.None));
    }

    [Fact]
    public void FileLog_HoldsLoggedErrors_AndSkipsLevelsBelowTheMinimum()
    {
        var directory = NewDirectory();
        // An Information minimum means the Debug entry below is dropped, while the Error entry is
        // kept.
        using var provider = new FileLoggerProvider(directory, new FileLoggingOptions { MinimumLevel = LogLevel.Information });
        var logger = provider.CreateLogger("Agent");
        logger.LogDebug("chatter");
        logger.LogError(new InvalidOperationException("disk full"), "Agent event handler failed");

        // The provider writes to agent.log inside the directory it was given.
        var log = File.ReadAllText(Path.Combine(directory, "agent.log"));
        Assert.Contains("[Error] Agent: Agent event handler failed", log);
        Assert.Contains("System.InvalidOperationException: disk full", log);
        Assert.DoesNotContain("chatter", log);
    }
}
