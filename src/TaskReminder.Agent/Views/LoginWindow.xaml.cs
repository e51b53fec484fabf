/*
 * Signs the user in through ApiClient. Empty fields, wrong credentials and an unreachable server
 * are shown inline and the button is re-enabled; on success it raises SignedIn and closes.
 */
using System.Net.Http;
using System.Windows;
using TaskReminder.Agent.Services;

namespace TaskReminder.Agent.Views;

public partial class LoginWindow : Window
{
    readonly ApiClient _api;

    /// <summary>
    /// The optional message is shown above the form; without one it stays hidden.
    /// </summary>
    public LoginWindow(ApiClient api, Uri apiBaseUrl, string? message)
    {
        _api = api;
        InitializeComponent();
        ServerText.Text = $"Server: {apiBaseUrl}";
        if (message is not null)
        {
            MessageText.Text = message;
            MessageText.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => EmailBox.Focus();
    }

    public event Action? SignedIn;

    async void OnSignInClick(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // The email is trimmed but the password is checked as typed.
        if (email.Length == 0 || PasswordBox.Password.Length == 0)
        {
            ShowError("Enter your email and password.");
            return;
        }

        // Disabled while the request runs, so a second click cannot start another login.
        SignInButton.IsEnabled = false;
        try
        {
            // Only ApiException and the two network errors are handled here; ApiException carries
            // the server's own text, such as wrong credentials.
            await _api.LoginAsync(email, PasswordBox.Password, CancellationToken.None);
            // Listeners hear of the sign-in before the window closes.
            SignedIn?.Invoke();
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
            // Runs after success too, where the window is already closing.
            SignInButton.IsEnabled = true;
        }
    }

    void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
