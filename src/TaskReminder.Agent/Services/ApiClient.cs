/*
 * Talks to the portal's API for the signed-in user. It holds the access and refresh tokens, keeps
 * the refresh token in the SessionStore so a restart can restore the session, refreshes the access
 * token shortly before it lapses and once after a 401, and ends the session when the refresh
 * token is refused. Error answers become ApiException with the server's message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TaskReminder.Contracts;

namespace TaskReminder.Agent.Services;

/// <summary>
/// Raised by ReadAsync for every non-success answer; Status keeps the HTTP code so callers can tell
/// kinds of refusal apart.
/// </summary>
public sealed class ApiException(string message, HttpStatusCode status) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}

/// <summary>
/// Thrown when there are no tokens to use, or when the server refuses the refresh token; in the
/// second case SessionExpired is raised first.
/// </summary>
public sealed class SessionExpiredException() : Exception("The session has expired.");

public sealed partial class ApiClient : IDisposable
{
    readonly HttpClient _http;
    readonly SessionStore _store;
    readonly AgentOptions _options;
    readonly ILogger<ApiClient> _logger;
    /// <summary>Refresh rotates the refresh token, so two refreshes at once would revoke each other.</summary>
    readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Tokens and user of the current session; null while signed out, which makes CurrentUser null
    /// and GetAccessTokenAsync throw.
    /// </summary>
    AuthResponse? _auth;

    public ApiClient(IOptions<AgentOptions> options, SessionStore store, ILogger<ApiClient> logger)
    {
        _options = options.Value;
        _store = store;
        _logger = logger;
        // One HttpClient serves every call, so the configured timeout bounds each request; a
        // timeout surfaces as TaskCanceledException, which the callers below catch alongside
        // HttpRequestException.
        _http = new HttpClient { BaseAddress = _options.ApiBaseUrl, Timeout = TimeSpan.FromSeconds(_options.HttpTimeoutSeconds) };
    }

    public CurrentUserDto? CurrentUser => _auth?.User;

    /// <summary>
    /// Raised only from RefreshAsync, while the refresh gate is still held and just before
    /// SessionExpiredException is thrown.
    /// </summary>
    public event EventHandler? SessionExpired;

    /// <summary>
    /// Uses the saved refresh token. An unreachable server keeps the saved session for the next
    /// start; a refused token drops it.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        // With no saved token there is nothing to restore and no request is made.
        if (_store.LoadRefreshToken() is not { } saved)
            return false;
        try
        {
            using var response = await _http.PostAsJsonAsync("api/auth/refresh", new RefreshRequest(saved));
            // 401 or 400 means the token itself was refused, so the saved copy is deleted; any
            // other failure goes through ReadAsync, becomes ApiException and is caught below,
            // leaving the file for the next start.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest)
            {
                _store.SaveRefreshToken(null);
                return false;
            }
            // Accept stores the new tokens and saves the rotated refresh token over the one just
            // used.
            Accept(await ReadAsync<AuthResponse>(response, CancellationToken.None));
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            LogRestoreFailed(_logger, ex);
            return false;
        }
    }

    public async Task LoginAsync(string email, string password, CancellationToken ct)
    {
        // The device key and machine name identify this installation to the portal; the version
        // may be null. Nothing is caught here, so the caller sees ApiException or the network
        // errors.
        var request = new LoginRequest(email, password, ClientType.Agent, _store.DeviceKey, Environment.MachineName,
            typeof(ApiClient).Assembly.GetName().Version?.ToString());
        using var response = await _http.PostAsJsonAsync("api/auth/login", request, ct);
        Accept(await ReadAsync<AuthResponse>(response, ct));
    }

    /// <summary>Revokes the session on the server when it can be reached, and forgets it locally.</summary>
    public async Task LogoutAsync()
    {
        // With no session there is nothing to revoke and only the local cleanup runs; the server's
        // answer is disposed without checking its status.
        if (_auth is { } auth)
        {
            try
            {
                (await _http.PostAsJsonAsync("api/auth/logout", new LogoutRequest(auth.RefreshToken))).Dispose();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                LogLogoutFailed(_logger, ex);
            }
        }
        // Cleared even when the server could not be reached, so the agent ends up signed out
        // either way.
        _auth = null;
        _store.SaveRefreshToken(null);
    }

    /// <summary>
    /// No cancellation token is passed here or in the assignment actions, so only the HttpClient
    /// timeout bounds these calls.
    /// </summary>
    public Task<PagedResult<AssignmentDto>> GetOpenAssignmentsAsync() =>
        SendAsync<PagedResult<AssignmentDto>>(HttpMethod.Get, "api/assignments/mine?filter=Open", null, CancellationToken.None);

    public Task<AssignmentDto> AcknowledgeAsync(Guid id) => ActAsync(id, "acknowledge", null);

    public Task<AssignmentDto> StartAsync(Guid id) => ActAsync(id, "start", null);

    public Task<AssignmentDto> SnoozeAsync(Guid id) => ActAsync(id, "snooze", null);

    /// <summary>
    /// Only complete sends a body; the other actions post with no content.
    /// </summary>
    public Task<AssignmentDto> CompleteAsync(Guid id, string? note) => ActAsync(id, "complete", new CompleteAssignmentRequest(note));

    public Task<QueryDetailDto> CreateQueryAsync(CreateQueryRequest request, CancellationToken ct) =>
        SendAsync<QueryDetailDto>(HttpMethod.Post, "api/queries", request, ct);

    /// <summary>The current access token, refreshed first when it lapses within the margin.</summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        // No session means SessionExpiredException before any request is made.
        var auth = _auth ?? throw new SessionExpiredException();
        // Example: with RefreshMarginSeconds 60 and the token lapsing in 45 s, 45 < 60 so it is
        // refreshed first; an already lapsed token gives a negative difference and is refreshed
        // too.
        if (auth.AccessTokenExpiresAt - DateTimeOffset.UtcNow < TimeSpan.FromSeconds(_options.RefreshMarginSeconds))
            auth = await RefreshAsync(auth, ct);
        return auth.AccessToken;
    }

    public void Dispose()
    {
        _http.Dispose();
        _refreshGate.Dispose();
    }

    Task<AssignmentDto> ActAsync(Guid id, string action, object? body) =>
        SendAsync<AssignmentDto>(HttpMethod.Post, $"api/assignments/{id}/{action}", body, CancellationToken.None);

    async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var token = await GetAccessTokenAsync(ct);
        var response = await SendOnceAsync(method, path, body, token, ct);
        // A 401 gets exactly one retry with refreshed tokens; a second 401 is read as
        // ApiException. When _auth was cleared meanwhile there is no retry.
        if (response.StatusCode == HttpStatusCode.Unauthorized && _auth is { } auth)
        {
            response.Dispose();
            // A new request message is built because an HttpRequestMessage can be sent only once;
            // if the refresh is refused, SessionExpiredException propagates instead of a result.
            response = await SendOnceAsync(method, path, body, (await RefreshAsync(auth, ct)).AccessToken, ct);
        }
        using (response)
            return await ReadAsync<T>(response, ct);
    }

    Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, object? body, string token, CancellationToken ct)
    {
        // A null body sends no content; the paths are relative, so they resolve against
        // ApiBaseUrl.
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return _http.SendAsync(request, ct);
    }

    /// <summary>
    /// Another caller may have refreshed while this one waited; then its tokens are used as they are.
    /// </summary>
    async Task<AuthResponse> RefreshAsync(AuthResponse seen, CancellationToken ct)
    {
        // Callers queue here, so only one refresh request is in flight at a time.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // If another caller already replaced the tokens this one saw, those are returned with
            // no request; when _auth is null the refresh still goes ahead with the seen refresh
            // token.
            if (_auth is { } current && current != seen)
                return current;
            using var response = await _http.PostAsJsonAsync("api/auth/refresh", new RefreshRequest(seen.RefreshToken), ct);
            // A refused refresh ends the session: memory and the saved file are cleared before the
            // event is raised and the exception thrown. Other failures become ApiException below
            // and keep the current tokens.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest)
            {
                _auth = null;
                _store.SaveRefreshToken(null);
                LogSessionExpired(_logger);
                SessionExpired?.Invoke(this, EventArgs.Empty);
                throw new SessionExpiredException();
            }
            return Accept(await ReadAsync<AuthResponse>(response, ct));
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Login, restore and refresh all pass here, keeping the saved file in step with the tokens in
    /// memory.
    /// </summary>
    AuthResponse Accept(AuthResponse auth)
    {
        _auth = auth;
        _store.SaveRefreshToken(auth.RefreshToken);
        return auth;
    }

    /// <summary>Reads "detail" or "title" of the server's problem answer as the error message.</summary>
    static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return (await response.Content.ReadFromJsonAsync<T>(ct))!;
        string? message = null;
        try
        {
            // JsonException covers a body that is not JSON, KeyNotFoundException a body with
            // neither property, InvalidOperationException a root that is not an object or a value
            // that is not a string; each leaves message null.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            message = (doc.RootElement.TryGetProperty("detail", out var d) ? d : doc.RootElement.GetProperty("title")).GetString();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
        }
        // Example: a 502 with no usable body gives "The server answered 502 Bad Gateway."; a JSON
        // null detail also falls back here, since GetString returns null.
        throw new ApiException(message ?? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.", response.StatusCode);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not restore the saved session")]
    static partial void LogRestoreFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not revoke the session on the server")]
    static partial void LogLogoutFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "The session could not be refreshed and has ended")]
    static partial void LogSessionExpired(ILogger logger);
}
