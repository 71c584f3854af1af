/*
 * Opens the workspace store at startup, syncs the Windows startup setting with the saved state,
 * and hands the store to the main window. A --startup argument, matched in any letter case, is
 * passed to Start as a flag. An open workspace or a failed open shows a message and shuts down,
 * and the store is disposed on exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using RelayDesk.Services;

namespace RelayDesk;

public partial class App : System.Windows.Application
{
    private WorkspaceStore? _store;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            _store = new WorkspaceStore();
            // The saved StartWithWindows choice is reapplied on each launch where Windows startup
            // is supported.
            if (WindowsStartup.IsSupported) WindowsStartup.Apply(_store.State.StartWithWindows);
            var window = new MainWindow(_store);
            MainWindow = window;
            window.Start(e.Args.Contains("--startup", StringComparer.OrdinalIgnoreCase));
        }
        catch (WorkspaceInUseException)
        {
            MessageBox.Show("ZALDEREN Multi Accounts already has this workspace open.", "ZALDEREN Multi Accounts",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            MessageBox.Show("ZALDEREN Multi Accounts couldn't open its workspace.\n\n" + exception.Message, "ZALDEREN Multi Accounts",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks the failed open, unlike the plain shutdown above.
            Shutdown(1);
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        // Exit is allowed only when no handler has cancelled the session ending.
        if (!e.Cancel && MainWindow is MainWindow window) window.AllowExit();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The store may be null here when its constructor threw during startup.
        _store?.Dispose();
        base.OnExit(e);
    }
}
