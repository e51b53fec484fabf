/*
 * Checks the update feed after InitialDelaySeconds and then every CheckIntervalHours. The feed is
 * a small JSON document with the newest version and its installer URL. A newer installer is taken
 * only from the feed's own scheme, host and port, under AllowedDownloadPathPrefix and within
 * MaximumInstallerBytes. The user is asked before it runs; "later" quiets background checks for
 * RemindLaterHours. Installing starts the installer and exits the agent.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TaskReminder.Agent.Services;

public sealed partial class AppUpdateService : BackgroundService
{
    readonly UpdateOptions _options;
    readonly ILogger<AppUpdateService> _logger;
    readonly HttpClient _http;
    DateTimeOffset _quietUntil = DateTimeOffset.MinValue;

    public AppUpdateService(IOptions<UpdateOptions> options, ILogger<AppUpdateService> logger)
    {
        _options = options.Value;
        _logger = logger;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(_options.HttpTimeoutSeconds) };
    }

    public static Version CurrentVersion => typeof(AppUpdateService).Assembly.GetName().Version!;

    /// <summary>A check the user asked for reports its outcome; a background check only logs.</summary>
    public async Task CheckAsync(bool userInitiated, CancellationToken ct)
    {
        if (!_options.Enabled)
        {
            if (userInitiated)
                Notify("Updates are off", "Automatic updates are turned off for this installation.");
            return;
        }
        if (!userInitiated && DateTimeOffset.UtcNow < _quietUntil)
            return;
        try
        {
            if (await DownloadNewerAsync(ct) is not { } update)
            {
                LogUpToDate(_logger, CurrentVersion);
                if (userInitiated)
                    Notify("Task Reminder is up to date", $"Version {CurrentVersion} is the newest.");
                return;
            }
            if (!AskToInstall(update.Version))
            {
                _quietUntil = DateTimeOffset.UtcNow.AddHours(_options.RemindLaterHours);
                return;
            }
            Process.Start(new ProcessStartInfo(update.InstallerPath) { UseShellExecute = true });
            ExitAgent();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            LogCheckFailed(_logger, ex);
            if (userInitiated)
                Notify("Update check failed", ex.Message);
        }
    }

    /// <summary>
    /// Reads the feed and, when it names a newer version, downloads its installer to the temp
    /// folder. Returns null when this version is the newest; refuses an installer from elsewhere
    /// or over the size limit.
    /// </summary>
    public async Task<DownloadedUpdate?> DownloadNewerAsync(CancellationToken ct)
    {
        var feedUrl = _options.FeedUrl!;
        var feed = await _http.GetFromJsonAsync<UpdateFeed>(feedUrl, ct) ?? throw new InvalidDataException("The update feed is empty.");
        var version = Version.Parse(feed.Version);
        if (version <= CurrentVersion)
            return null;
        var url = new Uri(feedUrl, feed.InstallerUrl);
        if (Uri.Compare(url, feedUrl, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0 ||
            !url.AbsolutePath.StartsWith(_options.AllowedDownloadPathPrefix, StringComparison.Ordinal))
            throw new InvalidDataException($"The installer at {url} is not from the update server's download path.");
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > _options.MaximumInstallerBytes)
            throw new InvalidDataException("The installer is larger than the allowed size.");
        // Buffering with the limit also stops an answer that sends more than its length said.
        await response.Content.LoadIntoBufferAsync(_options.MaximumInstallerBytes, ct);
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.AbsolutePath));
        await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync(ct), ct);
        LogDownloaded(_logger, version, path);
        return new DownloadedUpdate(version, path);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
            return;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(_options.InitialDelaySeconds), stoppingToken);
            while (true)
            {
                await CheckAsync(userInitiated: false, stoppingToken);
                await Task.Delay(TimeSpan.FromHours(_options.CheckIntervalHours), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override void Dispose()
    {
        _http.Dispose();
        base.Dispose();
    }

    static void Notify(string title, string message) => ToastService.ShowMessage(title, message);

    static bool AskToInstall(Version version) =>
        System.Windows.MessageBox.Show($"Task Reminder {version} is available. Install it now?\n\nChoose No to be reminded later.",
            "Task Reminder update", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
        == System.Windows.MessageBoxResult.Yes;

    static void ExitAgent() => System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Application.Current.Shutdown);

    sealed record UpdateFeed(string Version, string InstallerUrl);

    [LoggerMessage(Level = LogLevel.Information, Message = "Version {Version} is up to date")]
    static partial void LogUpToDate(ILogger logger, Version version);

    [LoggerMessage(Level = LogLevel.Information, Message = "Downloaded update {Version} to {Path}")]
    static partial void LogDownloaded(ILogger logger, Version version, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Update check failed")]
    static partial void LogCheckFailed(ILogger logger, Exception exception);
}

public sealed record DownloadedUpdate(Version Version, string InstallerPath);
