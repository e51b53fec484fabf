/*
 * The SignalR connection to the portal's notifications hub, authenticated with the API client's
 * access token. It raises one event per push (an overdue assignment arrives as AssignmentChanged),
 * raises Connected on every connect and reconnect so the controller can catch up, and retries with
 * ReconnectDelaysSeconds both after a drop and when the first connect fails.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TaskReminder.Contracts;

namespace TaskReminder.Agent.Services;

public sealed partial class RealtimeClient(ApiClient api, IOptions<AgentOptions> options, ILogger<RealtimeClient> logger)
    : IAsyncDisposable, IRetryPolicy
{
    /// <summary>
    /// Read once; the hub URL, token source and retry delays all come from here.
    /// </summary>
    readonly AgentOptions _options = options.Value;
    HubConnection? _connection;
    CancellationTokenSource? _stop;

    public event Action<AssignmentDto>? TaskAssigned;
    public event Action<ReminderDto>? TaskReminder;
    public event Action<AssignmentDto>? AssignmentChanged;
    public event Action<NotificationDto>? NotificationCreated;
    public event Action? Connected;
    public event Action<ConnectionStatus>? StatusChanged;

    public ConnectionStatus Status { get; private set; }

    /// <summary>Returns once the first attempt is under way; the connect loop goes on in the background.</summary>
    public async Task StartAsync()
    {
        // Stopping first cancels any earlier loop and disposes its connection, so a second
        // StartAsync never leaves two connections running.
        await StopAsync();
        // SignalR asks this provider for a token when connecting, so a near-lapse token is
        // refreshed first; once the session has ended it throws and the attempt fails. Passing
        // this as the retry policy makes drops use NextRetryDelay.
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(_options.ApiBaseUrl, HubRoutes.Notifications),
                o => o.AccessTokenProvider = async () => await api.GetAccessTokenAsync(CancellationToken.None))
            .WithAutomaticReconnect(this)
            .Build();
        connection.On<AssignmentDto>(nameof(INotificationClient.TaskAssigned), a => TaskAssigned?.Invoke(a));
        connection.On<ReminderDto>(nameof(INotificationClient.TaskReminder), r => TaskReminder?.Invoke(r));
        connection.On<AssignmentDto>(nameof(INotificationClient.AssignmentChanged), a => AssignmentChanged?.Invoke(a));
        // An overdue push carries the same assignment shape, so listeners handle it as a change.
        connection.On<AssignmentDto>(nameof(INotificationClient.AssignmentOverdue), a => AssignmentChanged?.Invoke(a));
        connection.On<NotificationDto>(nameof(INotificationClient.NotificationCreated), n => NotificationCreated?.Invoke(n));
        connection.Reconnecting += _ => SetStatus(ConnectionStatus.Connecting);
        // A reconnect raises Connected just like a first connect, so pushes missed while dropped
        // can be caught up.
        connection.Reconnected += _ => OnConnected();
        connection.Closed += _ => SetStatus(ConnectionStatus.Disconnected);
        _connection = connection;
        _stop = new CancellationTokenSource();
        // Not awaited; the loop handles its own failures and ends on cancellation.
        _ = ConnectLoopAsync(connection, _stop.Token);
    }

    public async Task StopAsync()
    {
        // Cancelling before disposal ends the loop's pending StartAsync or delay.
        _stop?.Cancel();
        _stop?.Dispose();
        _stop = null;
        if (_connection is { } connection)
        {
            // Cleared before the await, so the field never points at a connection being disposed.
            _connection = null;
            await connection.DisposeAsync();
        }
        await SetStatus(ConnectionStatus.Disconnected);
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>The last delay repeats, so the client never gives up while signed in.</summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
        TimeSpan.FromSeconds(_options.ReconnectDelaysSeconds[(int)Math.Min(retryContext.PreviousRetryCount, _options.ReconnectDelaysSeconds.Length - 1)]);

    async Task ConnectLoopAsync(HubConnection connection, CancellationToken ct)
    {
        // Example with delays [2, 5, 30]: attempts 0, 1 and 2 wait 2, 5 and 30 s, and every later
        // attempt waits 30 s.
        for (var attempt = 0L; !ct.IsCancellationRequested; attempt++)
        {
            try
            {
                await SetStatus(ConnectionStatus.Connecting);
                await connection.StartAsync(ct);
                await OnConnected();
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                LogConnectFailed(logger, ex);
                await SetStatus(ConnectionStatus.Disconnected);
                try
                {
                    // The same policy as automatic reconnect, so first connects and drops retry
                    // alike.
                    await Task.Delay(NextRetryDelay(new RetryContext { PreviousRetryCount = attempt })!.Value, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns a Task so it fits the Reconnected handler; the work is synchronous.
    /// </summary>
    Task OnConnected()
    {
        SetStatus(ConnectionStatus.Connected);
        Connected?.Invoke();
        return Task.CompletedTask;
    }

    Task SetStatus(ConnectionStatus status)
    {
        // StatusChanged fires only on a real change, on whichever thread calls, often a SignalR
        // thread.
        if (Status != status)
        {
            Status = status;
            StatusChanged?.Invoke(status);
        }
        return Task.CompletedTask;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not connect to the notifications hub")]
    static partial void LogConnectFailed(ILogger logger, Exception exception);
}
