/*
 * Update prompt that shows the installed and available versions and the release's changes. Install
 * only raises InstallRequested; the owner runs the download and reports back through SetInstalling
 * and SetProgress.
 */
using System.Windows;
using RelayDesk.Services;

namespace RelayDesk;

public partial class UpdateWindow : Window
{
    internal UpdateWindow(UpdateRelease release)
    {
        InitializeComponent();
        Versions.Text = $"Installed {WindowsUpdates.CurrentVersion} · Available {release.Version}";
        Changes.ItemsSource = release.Changes;
    }

    internal event EventHandler? InstallRequested;

    internal void SetInstalling(bool installing, string message)
    {
        Status.Text = message;
        InstallButton.IsEnabled = !installing;
        // While installing, Later is relabelled Cancel download, and it still just closes the
        // window.
        LaterButton.Content = installing ? "Cancel download" : "Later";
        DownloadProgress.Visibility = installing ? Visibility.Visible : Visibility.Collapsed;
        if (installing) DownloadProgress.Value = 0;
    }

    internal void SetProgress(double fraction)
    {
        DownloadProgress.Value = fraction;
        // A fraction of 1 or more means every byte has arrived, so the text moves on to
        // verification.
        Status.Text = fraction < 1 ? $"Downloading update… {fraction:P0}" : "Verifying the update…";
    }

    void InstallClick(object sender, RoutedEventArgs e) => InstallRequested?.Invoke(this, EventArgs.Empty);
    void LaterClick(object sender, RoutedEventArgs e) => Close();
}
