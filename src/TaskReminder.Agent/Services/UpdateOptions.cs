/*
 * Settings for periodic update checks; unless configured, Enabled is false, every number is zero
 * and the download prefix is empty.
 */
namespace TaskReminder.Agent.Services;

public sealed class UpdateOptions
{
    public bool Enabled { get; set; }
    public Uri? FeedUrl { get; set; }
    public string AllowedDownloadPathPrefix { get; set; } = "";
    public int InitialDelaySeconds { get; set; }
    public int CheckIntervalHours { get; set; }
    public int RemindLaterHours { get; set; }
    public int HttpTimeoutSeconds { get; set; }
    public long MaximumInstallerBytes { get; set; }
}
