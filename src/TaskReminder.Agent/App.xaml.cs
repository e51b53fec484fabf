/*
 * Starts the agent and tears it down. An uninstall flag removes the agent's data and exits.
 * Otherwise a per-session named mutex keeps only one copy running, and a second launch signals the
 * first copy through a named event to show its window. The first copy builds a generic host with
 * logging, validated options and singleton services, and starts it. It then routes show signals
 * from a thread-pool wait onto the UI dispatcher and starts the controller. On exit it unwinds
 * these steps in reverse and releases the mutex.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Toolkit.Uwp.Notifications;
using TaskReminder.Agent.Services;

namespace TaskReminder.Agent;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The Local\ prefix puts the mutex and the event in the current sign-in session's namespace,
    /// so another session can run its own copy.
    /// </summary>
    const string InstanceMutexName = @"Local\TaskReminder.Agent.SingleInstance";
    const string ShowEventName = @"Local\TaskReminder.Agent.Show";
    Mutex? _instanceMutex;
    EventWaitHandle? _showEvent;
    RegisteredWaitHandle? _showWait;
    IHost? _host;
    ILogger? _logger;
    bool _started;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // This runs before the mutex is created, so uninstalling neither takes nor waits for the
        // single-instance lock.
        if (e.Args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
        {
            Uninstall();
            Shutdown();
            return;
        }

        // fresh is true only if this call created the mutex, and initiallyOwned true makes this
        // process its owner until OnExit releases it.
        _instanceMutex = new Mutex(true, InstanceMutexName, out var fresh);
        if (!fresh)
        {
            // The first copy creates the show event only after its host has started, so a launch
            // during that window finds no event and exits without signalling.
            if (EventWaitHandle.TryOpenExisting(ShowEventName, out var existing))
            {
                existing.Set();
                existing.Dispose();
            }

            // The field is nulled because Shutdown leads to OnExit, and calling ReleaseMutex on a
            // mutex this process does not own would throw there.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        var store = new SessionStore();
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        builder.Logging.AddDebug();
        // GetRequiredSection throws when the section is missing, so a config without FileLogging
        // stops startup before logging exists.
        builder.Logging.AddProvider(new FileLoggerProvider(store.DataDirectory, builder.Configuration.GetRequiredSection("FileLogging").Get<FileLoggingOptions>()!));
        builder.Services.AddOptions<AgentOptions>()
            .Bind(builder.Configuration.GetRequiredSection("Agent"))
            .Validate(o => o.ApiBaseUrl is { IsAbsoluteUri: true } && o.WebPortalUrl is { IsAbsoluteUri: true },
                "Agent URLs must be absolute.")
            .Validate(o => o.HttpTimeoutSeconds > 0 && o.RefreshMarginSeconds > 0 &&
                           o.ReconnectDelaysSeconds.Length > 0 && o.ReconnectDelaysSeconds.All(d => d > 0),
                "Agent timing settings are required.")
            .ValidateOnStart();
        builder.Services.AddSingleton(store);
        builder.Services.AddOptions<UpdateOptions>()
            .Bind(builder.Configuration.GetRequiredSection("Updates"))
            .Validate(o => !o.Enabled || o.FeedUrl is { IsAbsoluteUri: true, IsLoopback: false } &&
                           o.FeedUrl.Scheme == Uri.UriSchemeHttps, "Updates require a public HTTPS feed.")
            .Validate(o => o.InitialDelaySeconds > 0 && o.CheckIntervalHours > 0 && o.RemindLaterHours > 0 &&
                           o.HttpTimeoutSeconds > 0 && o.MaximumInstallerBytes > 0,
                "Update timing and size limits are required.")
            .Validate(o => o.AllowedDownloadPathPrefix.StartsWith('/'), "An absolute update path prefix is required.")
            .ValidateOnStart();
        builder.Services.AddSingleton<AppUpdateService>();
        // Resolving through the singleton makes the host run the same instance that other services
        // receive, not a second one.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AppUpdateService>());
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<RealtimeClient>();
        builder.Services.AddSingleton<ToastService>();
        builder.Services.AddSingleton<AgentController>();
        _host = builder.Build();
        _logger = _host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Agent");
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // SetObserved marks the exception as observed, so after it is logged it is not raised
        // again as unobserved.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogUnobserved(_logger, args.Exception);
            args.SetObserved();
        };
        await _host.StartAsync();

        var controller = _host.Services.GetRequiredService<AgentController>();
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // The wait never times out and executeOnlyOnce false re-arms it, so every Set on the
        // auto-reset event shows the window once. The callback runs on a pool thread, so it hops
        // to the dispatcher.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
            Dispatcher.InvokeAsync(controller.ShowMainWindow), null, Timeout.Infinite, false);
        await controller.StartAsync(e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase));
        _started = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _showWait?.Unregister(null);
        _showEvent?.Dispose();
        if (_host is not null)
        {
            // The dispatcher shuts down once OnExit returns, so the teardown runs to its end in a
            // nested frame that keeps its UI-thread continuations running meanwhile.
            var frame = new System.Windows.Threading.DispatcherFrame();
            var teardown = TeardownAsync(_host);
            teardown.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            teardown.GetAwaiter().GetResult();
            _host.Dispose();

            static async Task TeardownAsync(IHost host)
            {
                await host.Services.GetRequiredService<AgentController>().DisposeAsync();
                // Stopping the host is bounded by the configured shutdown timeout so exit does not
                // hang on a slow hosted service.
                await host.StopAsync(TimeSpan.FromSeconds(host.Services.GetRequiredService<IOptions<AgentOptions>>().Value.ShutdownTimeoutSeconds));
            }
        }

        if (_instanceMutex is not null)
        {
            // Mutex ownership belongs to a thread, and this works because OnExit runs and waits
            // for the teardown above on the UI thread that created the mutex.
            _instanceMutex.ReleaseMutex();
            _instanceMutex.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Removes the toast registration and auto-start, then deletes the TaskReminder folder under
    /// local app data with everything in it.
    /// </summary>
    static void Uninstall()
    {
        ToastNotificationManagerCompat.Uninstall();
        AutoStart.SetEnabled(false);
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskReminder");
        if (Directory.Exists(data))
        {
            Directory.Delete(data, recursive: true);
        }
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Unobserved task exception")]
    static partial void LogUnobserved(ILogger logger, Exception exception);

    /// <summary>
    /// Marking the exception handled keeps the dispatcher running. An exception before startup has
    /// finished shuts the agent down instead, so it does not linger holding the mutex. Logging is
    /// skipped if the error happens before the host has built the logger.
    /// </summary>
    void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        if (_logger is not null)
        {
            LogUnhandledUi(_logger, e.Exception);
        }

        if (!_started)
        {
            Shutdown(1);
        }

        e.Handled = true;
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Unhandled UI exception")]
    static partial void LogUnhandledUi(ILogger logger, Exception exception);

}
