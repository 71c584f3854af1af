using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;

namespace RelayDesk.Services;

/// <summary>
/// Checks the release catalog at start and every six hours, shows UpdateWindow for a newer
/// release, and on Install downloads, verifies and starts the installer before exiting the app.
/// </summary>
internal sealed class UpdateAlerts : IDisposable
{
    private readonly WindowsUpdates _updates;
    private readonly Action _exit;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(6) };
    private UpdateWindow? _window;
    private CancellationTokenSource? _download;
    private bool _checking, _disposed;

    public UpdateAlerts(string dataFolder, Action exit)
    {
        _updates = new WindowsUpdates(dataFolder);
        _exit = exit;
        _timer.Tick += (_, _) => _ = CheckAsync(userInitiated: false);
    }

    public void Start()
    {
        _timer.Start();
        _ = CheckAsync(userInitiated: false);
    }

    /// <summary>
    /// Null means the update popup is showing. Otherwise the text says what the check found; a
    /// background check leaves it unread.
    /// </summary>
    public async Task<string?> CheckAsync(bool userInitiated)
    {
        if (_window is not null)
        {
            _window.Activate();
            return null;
        }
        if (_disposed || _checking)
            return "Checking for updates…";
        _checking = true;
        try
        {
            var release = await _updates.CheckAsync(CancellationToken.None);
            if (release is null || _disposed)
                return "RelayDesk is up to date.";
            Show(release, activate: userInitiated);
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or JsonException
            or IOException or OperationCanceledException)
        {
            return "RelayDesk couldn't check for updates. Try again later.";
        }
        finally
        {
            _checking = false;
        }
    }

    private void Show(UpdateRelease release, bool activate)
    {
        var window = new UpdateWindow(release) { ShowActivated = activate };
        _window = window;
        window.InstallRequested += async (_, _) => await InstallAsync(window, release);
        // Closing the popup, including through "Cancel download", stops a running download.
        window.Closed += (_, _) =>
        {
            _download?.Cancel();
            _window = null;
        };
        window.Show();
    }

    private async Task InstallAsync(UpdateWindow window, UpdateRelease release)
    {
        if (_download is not null)
            return;
        using var cancellation = new CancellationTokenSource();
        _download = cancellation;
        window.SetInstalling(true, "Downloading update…");
        string? file = null;
        try
        {
            file = await _updates.DownloadAsync(release, new Progress<double>(window.SetProgress), cancellation.Token);
            await WindowsUpdates.VerifyInstallerAsync(file, release, cancellation.Token);
            using (Process.Start(WindowsUpdates.InstallerLaunch(file))) { }
            _exit();
        }
        catch (OperationCanceledException)
        {
            if (file is not null)
                WindowsUpdates.RemoveDownload(file);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException
            or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            if (file is not null)
                WindowsUpdates.RemoveDownload(file);
            if (_window == window)
                window.SetInstalling(false, "The update couldn't be installed. " + exception.Message);
        }
        finally
        {
            _download = null;
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
        _download?.Cancel();
        _window?.Close();
        _updates.Dispose();
    }
}
