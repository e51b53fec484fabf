/*
 * Builds Windows toasts for task assignments, reminders, pending-task summaries, portal
 * notifications and plain messages, and turns clicks on them back into ToastActivation values.
 * Each toast or button stores its action, and for portal notifications a path, as key/value
 * arguments. The static Show methods work without an instance, but clicks only reach subscribers
 * of Activated on an instance that was constructed and not yet disposed. Task and summary toasts
 * share one group, and task toasts are tagged by assignment id, so Remove can find a task's toast
 * later.
 */
using System.Globalization;
using Microsoft.Toolkit.Uwp.Notifications;
using TaskReminder.Contracts;

namespace TaskReminder.Agent.Services;

/// <summary>
/// Delivers reminders as native Windows toast notifications, which stay in the Action Center until
/// they are acted on. Buttons carry the assignment id as a launch argument and deliver to
/// <see cref="OnActivated"/> when clicked. Toasts already in the Action Center are replaced in place
/// when a reminder is refreshed for the same task.
/// </summary>
public sealed class ToastService : IDisposable
{
    /// <summary>
    /// Remove searches within this group, so task toasts must be shown with the same group for
    /// removal to find them.
    /// </summary>
    private const string TaskGroup = "tasks";
    /// <summary>
    /// These keys are written by the builders and read back in OnActivated, so both sides must use
    /// the same strings.
    /// </summary>
    private const string ActionKey = "action";
    private const string IdKey = "id";
    private const string NoteInput = "note";

    private static readonly Uri ChimeSound = new("ms-winsoundevent:Notification.Reminder");
    /// <summary>
    /// Used for overdue reminders and direct messages; every other toast uses the chime or the
    /// default sound.
    /// </summary>
    private static readonly Uri AlarmSound = new("ms-winsoundevent:Notification.Looping.Alarm2");

    /// <summary>
    /// Only portal notifications set this key; OnActivated passes its value through unchanged as
    /// the activation Path.
    /// </summary>
    private const string PathKey = "path";
    private static readonly Uri NotificationSound = new("ms-winsoundevent:Notification.Default");

    public ToastService()
    {
        // The handler is attached to a process-wide static event, so every instance that has not
        // been disposed receives each click.
        ToastNotificationManagerCompat.OnActivated += OnActivated;
    }

    public event Action<ToastActivation>? Activated;

    public static void ShowAssigned(AssignmentDto a) => ShowTask(a, "New task assigned to you", ChimeSound);

    /// <summary>
    /// A third reminder that is not overdue shows "Reminder #3: &lt;title&gt;" with the chime; once
    /// overdue, the number is dropped for "Overdue task reminder: &lt;title&gt;" with the alarm.
    /// </summary>
    public static void ShowReminder(ReminderDto r) =>
        ShowTask(r.Assignment, r.Assignment.IsOverdue ? "Overdue task reminder" : $"Reminder #{r.ReminderNumber}",
            r.Assignment.IsOverdue ? AlarmSound : ChimeSound);

    /// <summary>
    /// No id argument is added, so a click on the body or the button yields OpenAll with a null
    /// AssignmentId. A count of 1 uses the singular wording, and 0 reads "You have 0 pending
    /// tasks".
    /// </summary>
    public static void ShowSummary(int pendingCount) =>
        new ToastContentBuilder()
            .AddArgument(ActionKey, nameof(ToastAction.OpenAll))
            .AddText(pendingCount == 1 ? "You have 1 pending task" : $"You have {pendingCount} pending tasks")
            .AddText("Open Task Reminder to review and complete them.")
            .AddAudio(ChimeSound)
            .AddButton(new ToastButton().SetContent("View tasks")
                .AddArgument(ActionKey, nameof(ToastAction.OpenAll)))
            .Show(t =>
            {
                t.Tag = "summary"; // one summary in the Action Center at a time
                t.Group = TaskGroup;
            });

    /// <summary>A plain one-line message toast (e.g. an update notice), with no task actions.</summary>
    public static void ShowMessage(string title, string message) =>
        new ToastContentBuilder()
            .AddText(title).AddText(message)
            .AddAudio(NotificationSound)
            .Show();

    public static void ShowNotification(NotificationDto n)
    {
        // With a QueryId the path is "queries/<QueryId>", otherwise "notifications/<Id>". Body and
        // button carry the same arguments, so either click gives the same activation.
        var path = n.QueryId.HasValue ? $"queries/{n.QueryId}" : $"notifications/{n.Id}";
        var builder = new ToastContentBuilder()
            .AddArgument(ActionKey, nameof(ToastAction.OpenPortal))
            .AddArgument(PathKey, path)
            .AddAudio(n.Type == NotificationType.DirectMessage ? AlarmSound : NotificationSound)
            .AddText(n.Title);
        if (!string.IsNullOrWhiteSpace(n.Message))
            builder.AddText(n.Message);
        builder.AddButton(new ToastButton()
                .SetContent(n.QueryId is null ? "View" : "Open conversation")
                .AddArgument(ActionKey, nameof(ToastAction.OpenPortal))
                .AddArgument(PathKey, path))
            .Show(t => t.Tag = n.Id.ToString("N")); // one per notification so several don't overwrite each other
    }

    /// <summary>Removes this task's toast from the Action Center once it is done/cancelled.</summary>
    public static void Remove(Guid assignmentId)
    {
        try { ToastNotificationManagerCompat.History.Remove(Tag(assignmentId), TaskGroup); }
        catch (Exception) { /* history unavailable (unpackaged edge cases) – ignore */ }
    }

    public static void ClearAll()
    {
        // Clears every toast of this app, including summaries and notifications, not only the task
        // group.
        ToastNotificationManagerCompat.History.Clear();
    }

    public void Dispose()
    {
        ToastNotificationManagerCompat.OnActivated -= OnActivated;
    }

    private static void ShowTask(AssignmentDto a, string heading, Uri sound)
    {
        var context = new List<string>();
        // The attribution line reads "Due <day> <date>, <time> · <Priority> priority" in local
        // time, or only "<Priority> priority" when DueAt is null.
        if (a.DueAt is { } due)
            context.Add("Due " + due.ToLocalTime().ToString("ddd d MMM, h:mm tt", CultureInfo.CurrentCulture));
        context.Add($"{a.Priority} priority");

        new ToastContentBuilder()
            .AddArgument(IdKey, a.Id.ToString())
            .AddText(heading + ": " + a.Title)
            .AddText(string.IsNullOrWhiteSpace(a.Description) ? "Mark it done once you have finished." : a.Description)
            .AddAttributionText(string.Join(" · ", context))
            .SetToastScenario(ToastScenario.Reminder)
            .AddAudio(sound)
            .AddInputTextBox(NoteInput, "Completion note (optional)")
            .AddButton(new ToastButton().SetContent("Mark done")
                .AddArgument(ActionKey, nameof(ToastAction.Complete))
                .SetBackgroundActivation())
            .AddButton(new ToastButton().SetContent("Snooze")
                .AddArgument(ActionKey, nameof(ToastAction.Snooze))
                .SetBackgroundActivation())
            .AddButton(new ToastButton().SetContent("Need help")
                .AddArgument(ActionKey, nameof(ToastAction.Help)))
            .AddButton(new ToastButton().SetContent("Open")
                .AddArgument(ActionKey, nameof(ToastAction.Open)))
            .Show(t =>
            {
                t.Tag = Tag(a.Id); // re-showing the same task replaces its Action Center entry
                t.Group = TaskGroup;
            });
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and ShowTask and Remove must produce
    /// identical tags.
    /// </summary>
    private static string Tag(Guid assignmentId) => assignmentId.ToString("N");

    /// <summary>
    /// Responds to a click on a toast (body or buttons). Called on a background thread; the shell
    /// switches to the UI thread before touching the window.
    /// </summary>
    private void OnActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        var args = ToastArguments.Parse(e.Argument);

        // A missing or unknown action falls back to Open, so a body click on a task toast yields
        // Open with the task's id.
        var action = args.TryGetValue(ActionKey, out var raw) && Enum.TryParse<ToastAction>(raw, out var parsed)
            ? parsed
            : ToastAction.Open;

        // Summary, notification and message toasts carry no id, so their activations have a null
        // AssignmentId.
        Guid? assignmentId = args.TryGetValue(IdKey, out var idRaw) && Guid.TryParse(idRaw, out var guid)
            ? guid
            : null;

        // A note that is only whitespace becomes null, and any other note is trimmed, so "  done "
        // becomes "done".
        var note = e.UserInput.TryGetValue(NoteInput, out var inputValue) ? inputValue as string : null;
        var path = args.TryGetValue(PathKey, out var pathRaw) ? pathRaw : null;

        Activated?.Invoke(new ToastActivation(action, assignmentId,
            string.IsNullOrWhiteSpace(note) ? null : note.Trim(), path));
    }
}
