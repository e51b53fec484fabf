/*
 * Settings of the "Agent" section: where the portal's API and web pages are, and the timings of
 * HTTP calls, token refresh, reconnects, shutdown and the summary toast after an offline stretch.
 */
namespace TaskReminder.Agent.Services;

public sealed class AgentOptions
{
    public Uri ApiBaseUrl { get; set; } = null!;
    public Uri WebPortalUrl { get; set; } = null!;
    public int HttpTimeoutSeconds { get; set; }
    /// <summary>The access token is refreshed when it lapses within this many seconds.</summary>
    public int RefreshMarginSeconds { get; set; }
    /// <summary>Waits between connect attempts; the last one repeats until the hub is reached.</summary>
    public int[] ReconnectDelaysSeconds { get; set; } = [];
    public int ShutdownTimeoutSeconds { get; set; }
    public int SummaryAfterOfflineMinutes { get; set; }
}
