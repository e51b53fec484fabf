/*
 * Connects the portal's session, tray menu, real-time events and toast taps to a single local list
 * of open assignments and the windows that show it. Every outside callback goes through RunOnUi,
 * so handlers run one at a time on the WPF dispatcher and can share state without locks. The _open
 * dictionary is refilled in full by SyncAsync and then patched by single-assignment events and by
 * the results of actions; UpdateViews sorts it and pushes it to the tray and the tasks window.
 * Both startup paths reach GoOnlineAsync: a restored session or a LoginWindow sign-in. That starts
 * the real-time client, whose Connected event then triggers SyncAsync. Sign-out and session expiry
 * stop the connection and clear this state.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TaskReminder.Agent.Services;
using TaskReminder.Agent.Views;
using TaskReminder.Contracts;

namespace TaskReminder.Agent;

/// <summary>
/// Orchestrates the agent: it owns the API/SignalR clients and the single set of
/// UI windows, reacting to real-time events from the portal.
/// </summary>
public sealed partial class AgentController : IAsyncDisposable
{
    private readonly ApiClient _api;
    private readonly AppUpdateService _updates;
    private readonly RealtimeClient _realtime;
    private readonly ToastService _toasts;
    private readonly SessionStore _store;
    private readonly AgentOptions _options;
    private readonly ILogger<AgentController> _logger;
    /// <summary>
    /// Read from Application.Current in the constructor, so the controller must be built after the
    /// WPF Application exists.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _ui;

    private TrayIcon? _tray;
    private TasksWindow? _tasksWindow;
    private LoginWindow? _loginWindow;
    private HelpWindow? _helpWindow;
    /// <summary>
    /// The time the connection first left Connected. It is kept until a successful sync clears it,
    /// so it measures the whole offline stretch.
    /// </summary>
    private DateTimeOffset? _offlineSince;
    /// <summary>
    /// A local mirror of open assignments keyed by assignment id, so repeated events for the same
    /// task overwrite one entry instead of adding another.
    /// </summary>
    private readonly Dictionary<Guid, AssignmentDto> _open = new();
    /// <summary>
    /// Set back to true by each GoOnlineAsync, so the first sync after every sign-in can show the
    /// summary toast.
    /// </summary>
    private bool _isFirstSync = true;

    public AgentController(ApiClient api, AppUpdateService updates, RealtimeClient realtime, ToastService toasts,
        SessionStore store, IOptions<AgentOptions> options, ILogger<AgentController> logger)
    {
        _api = api;
        _updates = updates;
        _realtime = realtime;
        _toasts = toasts;
        _store = store;
        _options = options.Value;
        _logger = logger;
        _ui = System.Windows.Application.Current.Dispatcher;
    }

    /// <summary>Base URL of the web portal, used for "Open in the portal" links.</summary>
    public Uri WebPortalUrl => _options.WebPortalUrl;

    /// <summary>
    /// Sign-in state is taken from the API client's current user, not stored here, so it changes as
    /// soon as the client drops or restores the user.
    /// </summary>
    private bool IsSignedIn => _api.CurrentUser is not null;

    /// <summary>Brings the agent online: restores any saved session, or asks to sign in.</summary>
    public async Task StartAsync(bool startedInBackground)
    {
        _tray = new TrayIcon();
        _tray.OpenTasksRequested += () => ShowMainWindow();
        // The lambda returns a Task, so this binds to the Func<Task> overload of RunOnUi, and
        // failures in the update check are logged rather than lost.
        _tray.CheckUpdatesRequested += () => RunOnUi(() => _updates.CheckAsync(userInitiated: true, CancellationToken.None));
        _tray.OpenPortalRequested += () => OpenUrl(_options.WebPortalUrl);
        _tray.HelpRequested += () => ShowHelp(null);
        _tray.SignInRequested += () => ShowLogin();
        _tray.SignOutRequested += () => RunOnUi(SignOutAsync);
        _tray.ExitRequested += () => System.Windows.Application.Current.Shutdown();

        // A SessionExpiredException thrown inside SyncAsync or MutateAsync is only swallowed
        // there; the cleanup and the login prompt come through this event.
        _api.SessionExpired += (_, _) => RunOnUi(OnSessionExpiredAsync);

        _realtime.TaskAssigned += a => RunOnUi(() => OnTaskAssigned(a));
        _realtime.TaskReminder += r => RunOnUi(() => OnReminder(r));
        _realtime.AssignmentChanged += a => RunOnUi(() => OnAssignmentChanged(a));
        _realtime.NotificationCreated += n => RunOnUi(() => OnNotification(n));
        _realtime.Connected += () => RunOnUi(SyncAsync);
        _realtime.StatusChanged += s => RunOnUi(() => OnStatusChanged(s));

        _toasts.Activated += activation => RunOnUi(() => HandleToastAsync(activation));

        // With a restored session the agent goes online at once. The window opens only for an
        // interactive launch, and a background start stays in the tray.
        if (await _api.TryRestoreSessionAsync())
        {
            await GoOnlineAsync();
            if (!startedInBackground)
                ShowMainWindow();
        }
        else
        {
            ShowLogin();
        }

        // Runs on both branches, so the tray shows the signed-in or signed-out state even when
        // login is still pending.
        UpdateViews();
    }

    /// <summary>Shows the assigned-tasks window (focusing it if already open).</summary>
    public void ShowMainWindow()
    {
        if (!IsSignedIn)
        {
            ShowLogin();
            return;
        }

        if (_tasksWindow is null)
        {
            _tasksWindow = new TasksWindow(this);
            // Clearing the field on Closed lets the next call build a fresh window, because a
            // closed WPF window cannot be shown again.
            _tasksWindow.Closed += (_, _) => _tasksWindow = null;
        }

        UpdateViews();
        _tasksWindow.Show();
        // Show alone does not restore a minimized window, so its state is reset before Activate
        // brings it forward.
        if (_tasksWindow.WindowState == System.Windows.WindowState.Minimized)
            _tasksWindow.WindowState = System.Windows.WindowState.Normal;
        _tasksWindow.Activate();
    }

    /// <summary>Pulls the authoritative list of open tasks (used on first connect and to catch up).</summary>
    public async Task SyncAsync()
    {
        if (!IsSignedIn)
            return;

        try
        {
            var page = await _api.GetOpenAssignmentsAsync();
            // The dictionary is cleared before it is refilled, so tasks closed on the server while
            // the agent was offline disappear locally.
            _open.Clear();
            foreach (var a in page.Items)
                _open[a.Id] = a;

            // Example: with SummaryAfterOfflineMinutes of 10, offline since 10:00 and a sync at
            // 10:12, 12 ≥ 10, so a summary is shown if TotalCount > 0. A sync at 10:05 shows none,
            // unless it is the first sync after going online.
            if ((_isFirstSync || (_offlineSince is { } t && DateTimeOffset.UtcNow - t >= TimeSpan.FromMinutes(_options.SummaryAfterOfflineMinutes)))
                && page.TotalCount > 0)
            {
                ToastService.ShowSummary(page.TotalCount);
            }

            _isFirstSync = false;
            _offlineSince = null;
            LogSynced(_logger, page.TotalCount);
            UpdateViews();
        }
        catch (SessionExpiredException)
        {
            // handled by the ApiClient.SessionExpired event
        }
        catch (Exception ex) when (ex is HttpRequestException or ApiException or TaskCanceledException)
        {
            // Network, API and timeout failures leave _open and _offlineSince as they were, so the
            // next Connected event retries the catch-up.
            LogSyncFailed(_logger, ex);
        }
    }

    /// <summary>Marks an assignment complete and removes it from the tray.</summary>
    public Task CompleteAsync(Guid id, string? note)
        => MutateAsync(id, () => _api.CompleteAsync(id, note), "Could not mark the task done");

    /// <summary>Postpones an assignment by the policy's snooze interval and removes it from the tray.</summary>
    public Task SnoozeAsync(Guid id)
        => MutateAsync(id, () => _api.SnoozeAsync(id), "Could not snooze the task");

    /// <summary>Starts working on an assignment.</summary>
    public Task StartAsync(Guid id)
        => MutateAsync(id, () => _api.StartAsync(id), "Could not start the task");

    /// <summary>Opens a URL in the user's default browser.</summary>
    public static void OpenUrl(Uri url)
        => Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });

    /// <summary>Opens a portal page by its app-relative path.</summary>
    public void OpenPortal(string path)
        => OpenUrl(new Uri(_options.WebPortalUrl, path));

    /// <summary>
    /// Opens the Request help window, optionally pre-related to an assigned task.
    /// </summary>
    public void ShowHelp(Guid? assignmentId)
    {
        if (!IsSignedIn)
        {
            ShowLogin();
            return;
        }

        // Only one help window exists at a time, and a second request just focuses it. In that
        // case the assignmentId passed in is ignored.
        if (_helpWindow is not null)
        {
            _helpWindow.Activate();
            return;
        }

        // The help window gets a snapshot of open tasks sorted by title, without regard to case
        // and using the current culture. Later changes to _open do not reach it.
        var openTasks = _open.Values
            .OrderBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _helpWindow = new HelpWindow(_api, openTasks, assignmentId);
        _helpWindow.Sent += q => ToastService.ShowMessage("Your query was sent",
            $"“{q.Query.Subject}” — you'll get a notification when someone answers.");
        _helpWindow.Closed += (_, _) => _helpWindow = null;
        _helpWindow.Show();
        _helpWindow.Activate();
    }

    /// <summary>Closes the connection and disposes the tray icon, toasts and API client.</summary>
    public async ValueTask DisposeAsync()
    {
        // The real-time connection is disposed first, so no event can arrive after the tray,
        // toasts and API client are gone.
        await _realtime.DisposeAsync();
        _tray?.Dispose();
        _toasts.Dispose();
        _api.Dispose();
    }

    // -----------------------------------------------------------------
    //  internals
    // -----------------------------------------------------------------

    private async Task GoOnlineAsync()
    {
        var prefs = _store.LoadPreferences();
        // Auto-start is turned on only the first time the agent goes online. The saved flag stops
        // it from overriding later user changes on each sign-in.
        if (!prefs.AutoStartConfigured)
        {
            AutoStart.SetEnabled(true);
            _store.SavePreferences(prefs with { AutoStartConfigured = true });
        }

        _isFirstSync = true;
        // Only the connection is started here. The task list arrives later through the Connected
        // event and SyncAsync.
        await _realtime.StartAsync();
    }

    private void ShowLogin(string? message = null)
    {
        // Repeated sign-in requests focus the existing login window. Any new message is dropped in
        // that case.
        if (_loginWindow is not null)
        {
            _loginWindow.Activate();
            return;
        }

        _loginWindow = new LoginWindow(_api, _options.ApiBaseUrl, message);
        // The sign-in follow-up is sent through RunOnUi, so GoOnlineAsync runs on the dispatcher
        // and any failure is logged.
        _loginWindow.SignedIn += () => RunOnUi(async () =>
        {
            await GoOnlineAsync();
            ShowMainWindow();
        });
        _loginWindow.Closed += (_, _) => _loginWindow = null;
        _loginWindow.Show();
        _loginWindow.Activate();
    }

    private async Task SignOutAsync()
    {
        // The connection is stopped before logout, so no event is handled for a user who is being
        // signed out.
        await _realtime.StopAsync();
        await _api.LogoutAsync();
        ResetSignedInState();
        ShowLogin();
    }

    private async Task OnSessionExpiredAsync()
    {
        // Unlike SignOutAsync, this makes no logout call, because the session is already invalid
        // on the server.
        await _realtime.StopAsync();
        ResetSignedInState();
        ShowLogin("Your session has expired. Please sign in again.");
    }

    private void ResetSignedInState()
    {
        _open.Clear();
        ToastService.ClearAll();
        // Closing these windows clears their fields through their Closed handlers, so the next
        // sign-in creates new ones.
        _tasksWindow?.Close();
        _helpWindow?.Close();
        UpdateViews();
    }

    private void OnTaskAssigned(AssignmentDto a)
    {
        LogEvent(_logger, "TaskAssigned", a.Id, a.Status);
        _open[a.Id] = a;
        ToastService.ShowAssigned(a);
        UpdateViews();
    }

    private void OnReminder(ReminderDto r)
    {
        LogEvent(_logger, "TaskReminder", r.Assignment.Id, r.Assignment.Status);
        _open[r.Assignment.Id] = r.Assignment;
        ToastService.ShowReminder(r);
        UpdateViews();
    }

    private void OnAssignmentChanged(AssignmentDto a)
    {
        LogEvent(_logger, "AssignmentChanged", a.Id, a.Status);
        // A completed or cancelled assignment leaves the list and its toast is withdrawn. Any
        // other status replaces the stored copy.
        if (a.Status is AssignmentStatus.Completed or AssignmentStatus.Cancelled)
        {
            _open.Remove(a.Id);
            ToastService.Remove(a.Id);
        }
        else
        {
            _open[a.Id] = a;
        }

        UpdateViews();
    }

    private void OnNotification(NotificationDto n)
    {
        LogNotification(_logger, n.Type, n.Id);
        ToastService.ShowNotification(n);
    }

    private void OnStatusChanged(ConnectionStatus status)
    {
        // ??= keeps the earliest disconnect time, so reconnecting attempts do not reset the
        // offline clock.
        if (status != ConnectionStatus.Connected)
            _offlineSince ??= DateTimeOffset.UtcNow;

        UpdateViews();
    }

    private async Task HandleToastAsync(ToastActivation activation)
    {
        // The when guards need an assignment id or portal path. A Complete, Snooze, OpenPortal or
        // Open tap without one falls through to default and just shows the window.
        switch (activation.Action)
        {
            case ToastAction.Complete when activation.AssignmentId is { } done:
                await CompleteAsync(done, activation.Note);
                break;

            case ToastAction.Snooze when activation.AssignmentId is { } snoozed:
                await SnoozeAsync(snoozed);
                break;

            case ToastAction.Help:
                ShowHelp(activation.AssignmentId);
                break;

            case ToastAction.OpenPortal when activation.PortalPath is { } path:
                OpenPortal(path);
                break;

            case ToastAction.Open when activation.AssignmentId is { } opened:
                // Show the window first so it's visible while the server marks the
                // task as seen — even if that call momentarily fails.
                ShowMainWindow();
                // With a null errorTitle, an ApiException skips the guarded catch in MutateAsync
                // and is only logged. A failed acknowledge shows no toast and does not resync.
                await MutateAsync(opened, () => _api.AcknowledgeAsync(opened), errorTitle: null);
                break;

            default:
                ShowMainWindow();
                break;
        }
    }

    /// <summary>
    /// Runs one server action and applies the returned assignment through OnAssignmentChanged. A
    /// completed result leaves the list, while a started one only replaces its entry.
    /// </summary>
    private async Task MutateAsync(Guid id, Func<Task<AssignmentDto>> call, string? errorTitle)
    {
        try
        {
            var updated = await call();
            OnAssignmentChanged(updated);
            ToastService.Remove(id); // the tap already happened; no need for a second toast
        }
        catch (SessionExpiredException)
        {
            // handled by the ApiClient.SessionExpired event
        }
        catch (ApiException ex) when (errorTitle is not null)
        {
            ToastService.ShowMessage(errorTitle, ex.Message);
            await SyncAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            LogActionFailed(_logger, ex, id);
            if (errorTitle is not null)
                ToastService.ShowMessage(errorTitle, "The server could not be reached. Please try again in a moment.");
        }
    }

    private void UpdateViews()
    {
        // Highest priority comes first. Within the same priority, tasks with no due date sort last
        // through MaxValue, and ties fall back to the earliest assignment time.
        var openTasks = _open.Values
            .OrderByDescending(a => a.Priority)
            .ThenBy(a => a.DueAt ?? DateTimeOffset.MaxValue)
            .ThenBy(a => a.AssignedAt)
            .ToList();

        // The tray count comes from the local list, while the summary toast and sync log use the
        // server's TotalCount.
        _tray?.Update(IsSignedIn, _api.CurrentUser?.FullName, openTasks.Count, _realtime.Status);
        _tasksWindow?.Render(openTasks, _api.CurrentUser?.FullName, _realtime.Status);
    }

    /// <summary>
    /// Marshals work onto the WPF dispatcher. Called from tray, toast and SignalR
    /// callbacks, any exception in which would otherwise be unobserved.
    /// </summary>
    private void RunOnUi(Action action)
        => RunOnUi(() => { action(); return Task.CompletedTask; });

    /// <summary>
    /// Sync handlers are wrapped as already finished Tasks. The async lambda catches and logs
    /// exceptions that would otherwise be unobserved, since the InvokeAsync result is discarded.
    /// </summary>
    private void RunOnUi(Func<Task> action)
    {
        _ = _ui.InvokeAsync(async () =>
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                LogHandlerFailed(_logger, ex);
            }
        });
    }

    // -----------------------------------------------------------------
    //  logging ([LoggerMessage] source generator)
    // -----------------------------------------------------------------

    [LoggerMessage(Level = LogLevel.Information, Message = "Received {EventName} for assignment {AssignmentId} ({Status})")]
    private static partial void LogEvent(ILogger logger, string eventName, Guid assignmentId, AssignmentStatus status);

    [LoggerMessage(Level = LogLevel.Information, Message = "Received notification {Type} {NotificationId}")]
    private static partial void LogNotification(ILogger logger, NotificationType type, Guid notificationId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Connected and synced: {OpenCount} open tasks")]
    private static partial void LogSynced(ILogger logger, int openCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to sync open tasks")]
    private static partial void LogSyncFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Action on assignment {AssignmentId} failed")]
    private static partial void LogActionFailed(ILogger logger, Exception exception, Guid assignmentId);

    /// <summary>
    /// Error level, used only by RunOnUi for an exception that escapes any dispatched handler.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Agent event handler failed")]
    private static partial void LogHandlerFailed(ILogger logger, Exception exception);
}
