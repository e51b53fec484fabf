/*
 * Keeps the agent's files in the TaskReminder folder under local app data (the folder --uninstall
 * deletes): preferences, the refresh token that restores a session after a restart, and a device
 * key that stays the same for this installation.
 */
using System.Text.Json;

namespace TaskReminder.Agent.Services;

public sealed record AgentPreferences(bool AutoStartConfigured = false);

public sealed class SessionStore
{
    public SessionStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskReminder"))
    {
    }

    public SessionStore(string dataDirectory)
    {
        DataDirectory = dataDirectory;
        Directory.CreateDirectory(dataDirectory);
    }

    public string DataDirectory { get; }

    string PreferencesFile => Path.Combine(DataDirectory, "preferences.json");
    string SessionFile => Path.Combine(DataDirectory, "session.txt");
    string DeviceKeyFile => Path.Combine(DataDirectory, "device.txt");

    public AgentPreferences LoadPreferences() =>
        File.Exists(PreferencesFile) ? JsonSerializer.Deserialize<AgentPreferences>(File.ReadAllText(PreferencesFile)) ?? new() : new();

    public void SavePreferences(AgentPreferences preferences) =>
        File.WriteAllText(PreferencesFile, JsonSerializer.Serialize(preferences));

    public string? LoadRefreshToken() => File.Exists(SessionFile) ? File.ReadAllText(SessionFile) : null;

    /// <summary>A null token deletes the saved session, so the next start asks to sign in.</summary>
    public void SaveRefreshToken(string? refreshToken)
    {
        if (refreshToken is null)
            File.Delete(SessionFile);
        else
            File.WriteAllText(SessionFile, refreshToken);
    }

    /// <summary>Created on first use, so the portal sees the same device across sign-ins.</summary>
    public string DeviceKey
    {
        get
        {
            if (!File.Exists(DeviceKeyFile))
                File.WriteAllText(DeviceKeyFile, Guid.NewGuid().ToString("N"));
            return File.ReadAllText(DeviceKeyFile);
        }
    }
}
