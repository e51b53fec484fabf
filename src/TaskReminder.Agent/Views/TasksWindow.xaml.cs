/*
 * Lists the user's open tasks in the order the controller gives them, with the user and the
 * connection state above. Each task's buttons start, complete (with the note typed above them),
 * snooze, ask for help or open the task in the portal, all through the controller.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaskReminder.Agent.Services;
using TaskReminder.Contracts;

namespace TaskReminder.Agent.Views;

public partial class TasksWindow : Window
{
    readonly AgentController _controller;

    public TasksWindow(AgentController controller)
    {
        _controller = controller;
        InitializeComponent();
    }

    public void Render(IReadOnlyList<AssignmentDto> tasks, string? userName, ConnectionStatus status)
    {
        HeaderText.Text = $"{userName} · {status}";
        EmptyText.Visibility = tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TaskList.ItemsSource = tasks.Select(t => new TaskRow(t.Id, t.Title,
            string.Join(" · ", new[]
            {
                $"{t.Priority} priority",
                t.DueAt is { } due ? "Due " + due.ToLocalTime().ToString("ddd d MMM, h:mm tt", CultureInfo.CurrentCulture) : null,
                t.Status.ToString(),
                t.IsOverdue ? "Overdue" : null
            }.Where(s => s is not null)),
            t.IsOverdue ? Brushes.Firebrick : Brushes.Gray)).ToList();
    }

    static Guid IdOf(object sender) => (Guid)((FrameworkElement)sender).Tag;

    async void OnRefreshClick(object sender, RoutedEventArgs e) => await _controller.SyncAsync();

    async void OnStartClick(object sender, RoutedEventArgs e) => await _controller.StartAsync(IdOf(sender));

    async void OnSnoozeClick(object sender, RoutedEventArgs e) => await _controller.SnoozeAsync(IdOf(sender));

    void OnHelpClick(object sender, RoutedEventArgs e) => _controller.ShowHelp(IdOf(sender));

    void OnPortalClick(object sender, RoutedEventArgs e) => _controller.OpenPortal($"assignments/{IdOf(sender)}");

    /// <summary>The note box sits in the same task row as the button.</summary>
    async void OnDoneClick(object sender, RoutedEventArgs e)
    {
        var row = (Panel)((FrameworkElement)sender).Parent;
        var note = ((Panel)row.Parent).Children.OfType<TextBox>().First().Text.Trim();
        await _controller.CompleteAsync(IdOf(sender), note.Length == 0 ? null : note);
    }

    sealed record TaskRow(Guid Id, string Title, string Details, Brush DetailsBrush);
}
