/*
 * The agent's notification-area icon and its menu. Each menu item raises an event for the
 * controller; Update shows the signed-in state, the open task count and the connection state.
 */
using System.Windows.Forms;
using TaskReminder.Agent.Services;

namespace TaskReminder.Agent.Views;

public sealed class TrayIcon : IDisposable
{
    readonly NotifyIcon _icon;
    /// <summary>
    /// Kept because Update changes them; the other items never change after construction.
    /// </summary>
    readonly ToolStripMenuItem _openTasks, _help, _signIn, _signOut;

    public TrayIcon()
    {
        var menu = new ContextMenuStrip();
        // Each lambda reads its event at click time, so handlers added after construction are
        // still called.
        _openTasks = Item(menu, "Open tasks", () => OpenTasksRequested?.Invoke());
        _help = Item(menu, "Ask for help…", () => HelpRequested?.Invoke());
        Item(menu, "Open the portal", () => OpenPortalRequested?.Invoke());
        Item(menu, "Check for updates", () => CheckUpdatesRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        _signIn = Item(menu, "Sign in…", () => SignInRequested?.Invoke());
        _signOut = Item(menu, "Sign out", () => SignOutRequested?.Invoke());
        Item(menu, "Exit", () => ExitRequested?.Invoke());
        // Visible from construction, using a stock system icon.
        _icon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Information, ContextMenuStrip = menu, Text = "Task Reminder", Visible = true };
        // Double-clicking the icon does the same as the Open tasks item.
        _icon.DoubleClick += (_, _) => OpenTasksRequested?.Invoke();
    }

    public event Action? OpenTasksRequested;
    public event Action? CheckUpdatesRequested;
    public event Action? OpenPortalRequested;
    public event Action? HelpRequested;
    public event Action? SignInRequested;
    public event Action? SignOutRequested;
    public event Action? ExitRequested;

    public void Update(bool signedIn, string? userName, int openCount, ConnectionStatus status)
    {
        // Example: signed in as a user with 3 open tasks while connected gives two lines, the name
        // and "3 open task(s) · Connected".
        var text = signedIn ? $"Task Reminder – {userName}\n{openCount} open task(s) · {status}" : "Task Reminder – signed out";
        // NotifyIcon refuses tooltips longer than 127 characters.
        _icon.Text = text.Length > 127 ? text[..127] : text;
        // Exactly one of Sign in and Sign out shows at a time.
        _signIn.Visible = !signedIn;
        _signOut.Visible = signedIn;
        // Signed out, these two are greyed; portal, updates and exit stay usable.
        _openTasks.Enabled = _help.Enabled = signedIn;
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>
    /// Adds the item in call order, so the menu order is the order of the calls in the constructor.
    /// </summary>
    static ToolStripMenuItem Item(ContextMenuStrip menu, string text, Action onClick)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => onClick();
        menu.Items.Add(item);
        return item;
    }
}
