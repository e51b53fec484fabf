/*
 * A dialog where the user picks one of their open tasks or none, enters a subject and message, and
 * sends them as a help request through ApiClient. On success it raises Sent with the created query
 * and closes. An expired session closes it silently, while API and network errors appear as inline
 * text and the Send button is re-enabled.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using TaskReminder.Agent.Services;
using TaskReminder.Contracts;

namespace TaskReminder.Agent.Views;

public partial class HelpWindow : Window
{
    const string SubjectPrefix = "Help with: ";
    readonly ApiClient _api;

    public HelpWindow(ApiClient api, IReadOnlyList<AssignmentDto> openTasks, Guid? assignmentId)
    {
        _api = api;
        InitializeComponent();
        // The null-id entry guarantees options[0] exists when openTasks is empty. A null
        // assignmentId also matches it in Find.
        var options = new List<TaskOption> { new(null, "Not about a specific task") };
        options.AddRange(openTasks.Select(t => new TaskOption(t.Id, t.Title)));
        TaskBox.ItemsSource = options;
        // OnTaskChanged is wired by InitializeComponent, so this selection already fills the
        // subject. Preselecting a task titled "Report" gives "Help with: Report", and Loaded then
        // focuses the message box.
        TaskBox.SelectedItem = options.Find(o => o.Id == assignmentId) ?? options[0];
        Loaded += (_, _) => (SubjectBox.Text.Length == 0 ? SubjectBox : MessageText).Focus();
    }

    public event Action<QueryDetailDto>? Sent;

    void OnTaskChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TaskBox.SelectedItem is TaskOption option && option.Id is not null)
        {
            // Only an empty subject or one still carrying the generated prefix is replaced, so a
            // subject the user typed survives task changes.
            if (SubjectBox.Text.Length == 0 || SubjectBox.Text.StartsWith(SubjectPrefix, StringComparison.Ordinal))
            {
                SubjectBox.Text = SubjectPrefix + option.Label;
            }
        }
    }

    async void OnSendClick(object sender, RoutedEventArgs e)
    {
        var subject = SubjectBox.Text.Trim();
        var message = MessageText.Text.Trim();
        if (subject.Length == 0 || message.Length == 0)
        {
            ShowError("Enter a subject and describe what you need.");
            return;
        }

        // Disabling Send while awaiting stops a second click from sending a duplicate request.
        SetBusy(true);
        try
        {
            var request = new CreateQueryRequest(subject, message, (TaskBox.SelectedItem as TaskOption)?.Id);
            var created = await _api.CreateQueryAsync(request, CancellationToken.None);
            Sent?.Invoke(created);
            Close();
        }
        catch (SessionExpiredException)
        {
            Close();
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowError("Cannot reach the server. Check your network connection and try again.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    void OnCancelClick(object sender, RoutedEventArgs e) => Close();

    void SetBusy(bool busy)
    {
        SendButton.IsEnabled = !busy;
        SendButton.Content = busy ? "Sending…" : "Send to my admin";
    }

    void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    sealed record TaskOption(Guid? Id, string Label);
}
