using System.Drawing;
using System.Windows.Forms;

namespace RelayDesk.Services;

/// <summary>The icon by the Windows clock that keeps RelayDesk reachable while its window is hidden.</summary>
internal sealed class RelayDeskTray : IDisposable
{
    private readonly NotifyIcon _icon;

    public RelayDeskTray(Action restore, Action exit, bool startWithWindows, Func<bool, bool> changeStartup)
    {
        var startup = new ToolStripMenuItem("Start with Windows") { Checked = startWithWindows, Enabled = WindowsStartup.IsSupported };
        // The check follows the request only when changeStartup reports success.
        startup.Click += (_, _) =>
        {
            var wanted = !startup.Checked;
            if (changeStartup(wanted))
                startup.Checked = wanted;
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => restore());
        menu.Items.Add(startup);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        _icon = new NotifyIcon
        {
            Text = "RelayDesk",
            Icon = (Environment.ProcessPath is { } path ? Icon.ExtractAssociatedIcon(path) : null) ?? SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) restore(); };
    }

    public void Dispose()
    {
        // Hiding first removes the icon at once instead of leaving it until the mouse passes over.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
