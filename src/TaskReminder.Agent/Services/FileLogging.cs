/*
 * A logger provider that appends each entry, with its exception, to agent.log in the agent's data
 * folder. One lock serialises writes from every thread.
 */
using Microsoft.Extensions.Logging;

namespace TaskReminder.Agent.Services;

/// <summary>Settings of the "FileLogging" section.</summary>
public sealed class FileLoggingOptions
{
    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;
}

public sealed class FileLoggerProvider(string directory, FileLoggingOptions options) : ILoggerProvider
{
    readonly object _gate = new();
    /// <summary>
    /// Read once at construction, so the level cannot change while the provider lives.
    /// </summary>
    readonly LogLevel _minimumLevel = options.MinimumLevel;

    public string FilePath { get; } = Path.Combine(directory, "agent.log");

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Nothing stays open between writes, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }

    void Write(string text)
    {
        lock (_gate)
        {
            // Recreated on every write, so a deleted folder does not stop logging; each append
            // opens and closes the file.
            Directory.CreateDirectory(directory);
            File.AppendAllText(FilePath, text);
        }
    }

    sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None is excluded explicitly. Example with MinimumLevel Warning: Information is below it
        /// and dropped, Error passes.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= provider._minimumLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            var line = $"{DateTimeOffset.Now:O} [{logLevel}] {category}: {formatter(state, exception)}{Environment.NewLine}";
            // The exception's full text, stack trace included, follows the entry on its own lines.
            provider.Write(exception is null ? line : line + exception + Environment.NewLine);
        }
    }
}
